/*
 * Renders one recommendation article. Its title comes from the recommendation entry, and its body
 * comes from a JSON list of text and image items read from a text file. The entry is the one whose
 * order equals the current recommendation id in AppManager. Text items become gray labels with an
 * optional size, weight and bullet indent. Image items become images. A spacer is added after the
 * items, and the scroll view is moved back to the top. The content is built only once per page
 * instance, and the page handles no callbacks or queries.
 */
using System.Collections.Generic;
using Ixreza.Models;
using Xamarin.Forms;
using Xamarin.Essentials;
using static Ixreza.Base;
using Newtonsoft.Json;

namespace Ixreza.Views
{
    public class ViewRecomendationPage : MainPage, IWebQueryCallable
    {
        protected StackLayout m_layout = null;
        protected CustomLabel m_titleLabel = null;

        public ViewRecomendationPage(MainPage prevPage) : base(prevPage)
        {
        }
        
        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (m_layout == null)
            {
                // Find returns null when no entry matches. In that case nothing is built and
                // m_layout stays null, so the next appearance tries again.
                RecomendationInfo l_rec = RecomendationsList.recomendations.Find(r => r.order == AppManager.GetInstance.GetCurrentRecomendationId());

                if (l_rec != null)
                {
                    m_titleLabel = PageFactory.GetInstance.GetElement("TitleLabel").m_visualElement as CustomLabel;
                    m_titleLabel.Text = l_rec.title;
                    m_titleLabel.FontAttributes = FontAttributes.Bold;

                    m_layout = PageFactory.GetInstance.GetElement("StackLayout").m_visualElement as StackLayout;

                    // The entry's html field names the text file whose content is parsed as the
                    // item list.
                    List<ExplanationInfo> l_explItems = JsonConvert.DeserializeObject<List<ExplanationInfo>>(PageFactory.GetInstance.LoadTextFile(l_rec.html));

                    double l_minSize = PageFactory.GetInstance.GetElementFactory().GetResizeGroupSize(TextGroup.Buttons);
                    foreach (ExplanationInfo info in l_explItems)
                    {
                        if (info.model == 0)
                        {
                            Label explLabel = new Label
                            {
                                TextColor = Color.Gray,
                                Text = info.text
                            };
                                        
                            // Sizes 0 to 5 map to the button text size plus (5 - size). With a
                            // base of 14, size 5 gives 14 and size 2 gives 17. Values outside 0 to
                            // 5 keep the default label size.
                            if (info.size >= 0 && info.size <= 5)
                            {
                                explLabel.FontSize = l_minSize + (5 - info.size);
                            }

                            // Type 1 makes the text bold and type 2 italic; any other value leaves
                            // it normal.
                            switch (info.type)
                            {
                                case 1:
                                    explLabel.FontAttributes = FontAttributes.Bold;
                                    break;
                                case 2:
                                    explLabel.FontAttributes = FontAttributes.Italic;
                                    break;
                            }

                            if (info.level > -1)
                            {
                                Grid grid = new Grid();
                                // The bullet column is 10*(level+1) wide, so level 0 gives 10 and
                                // level 2 gives 30. The text takes the rest of the width.
                                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10 * (info.level+1), GridUnitType.Absolute) });
                                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                                
                                Label point = new Label
                                {
                                    TextColor = Color.Gray,
                                    HorizontalTextAlignment = TextAlignment.End,
                                    VerticalTextAlignment = TextAlignment.Start
                                };
                                // Level 1 uses "•" and level 2 uses "-"; level 0 and any higher
                                // level use "*".
                                switch (info.level)
                                {
                                    case 1:
                                        point.Text = "•";
                                        break;
                                    case 2:
                                        point.Text = "-";
                                        break;
                                    default:
                                        point.Text = "*";
                                        break;
                                }

                                grid.Children.Add(point, 0, 0);
                                grid.Children.Add(explLabel, 1, 0);

                                m_layout.Children.Add(grid);
                            }
                            else
                            {
                                m_layout.Children.Add(explLabel);
                            }
                        }
                        else if (info.model == 1)
                        {
                            // For image items the text field is the image source. Items with a
                            // model other than 0 or 1 add nothing.
                            Image img = new Image
                            {
                                Aspect = Aspect.AspectFill,
                                Source = info.text
                            };

                            m_layout.Children.Add(img);
                        }
                    }

                    // A spacer 30% of the device height is added after the items, then the scroll
                    // view is moved back to the top.
                    AbsoluteLayout refreshLayout = new AbsoluteLayout
                    {
                        WidthRequest = PageFactory.GetInstance.GetDeviceWidth(false) * 1.0,
                        HeightRequest = PageFactory.GetInstance.GetDeviceHeight(false) * 0.3
                    };
                    m_layout.Children.Add(refreshLayout);

                    (PageFactory.GetInstance.GetElement("ScrollLayout").m_visualElement as ScrollView).ScrollToAsync(0, 0, true);
                }
            }
            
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

        /// <summary>
        /// The page reacts to no custom callbacks, and QueryFinished returns false for every query.
        /// </summary>
        public override void CustomCallback(string callback, string param)
        {
            
        }

        public override bool QueryFinished(string query, int value, string result)
        {
            return false;
        }

        /// <summary>
        /// Json.NET fills these public fields by name. Keys missing from the file keep the
        /// defaults: a normal text item at size 5 with no bullet.
        /// </summary>
        public class ExplanationInfo
        {
            public int model = 0; // {"Text", "Image"}
            public int type = 0; // {"Normal", "Bold", "Italic"}
            public int size = 5; // [0-5]
            public int level = -1; // {[-1]:"Normal", 0:"Bolet 0", 1:"Bolet 1", 2:"Bolet 2"}
            public string text = "";
        }
    }
}
