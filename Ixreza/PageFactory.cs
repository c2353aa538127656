/*
 * Shared singleton that builds pages from JSON descriptions and keeps app-wide screen state. A
 * caller sets the next page name and then calls LoadNextPage. That call loads the JSON for the
 * name and deserializes it into a LibraryElement tree. It then has the ElementFactory create the
 * tree's views and attaches the root to the page's main layout. The loaded tree stays in
 * m_rootElement, and name lookups and web view visibility changes search it. Device sizes,
 * margins, per-page settings and a tap callbacks manager are also stored here for other code to
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using Xamarin.Forms;

namespace Ixreza
{
    public class PageFactory
    {
        /// <summary>
        /// Created lazily by GetInstance on first access.
        /// </summary>
        static PageFactory m_instance = null;
        LibraryElement m_rootElement;
        MainPage m_currentPage;
        ElementFactory m_factory;
        double m_deviceHeight, m_deviceWidth;
        string m_sNextPage = "", m_sCurPage = "";
        double m_topMargin, m_bottomMargin, m_leftMargin, m_rightMargin;

        Dictionary<string, PageConfig> m_pagesConfig;
        public IPageCallbacksManager m_callbacksManager = null;

        CustomNavigationPage m_mainNavigationPage;

        object m_androidActivity;
        PageFactory()
        {
            m_factory = new ElementFactory();
            m_currentPage = null;
            m_rootElement = null;
            m_sCurPage = "";
            // The first LoadNextPage call loads the page named Intro unless another name is set
            // before it.
            m_sNextPage = "Intro";
        }

        public CustomNavigationPage GetNavigationPage()
        {
            return m_mainNavigationPage;
        }

        public void SetNavigationPage(CustomNavigationPage page)
        {
            m_mainNavigationPage = page;
        }

        public void SetMargins(double top, double bottom, double left, double right)
        {
            m_topMargin = top;
            m_bottomMargin = bottom;
            m_leftMargin = left;
            m_rightMargin = right;
        }

        public double GetTopMargin()
        {
            return m_topMargin;
        }

        public double GetBottomMargin()
        {
            return m_bottomMargin;
        }

        public double GetLeftMargin()
        {
            return m_leftMargin;
        }

        public double GetRightMargin()
        {
            return m_rightMargin;
        }

        public void SetDeviceSizes(double height, double width)
        {
            // Both values must be non-negative; otherwise neither is stored and the earlier sizes
            // stay.
            if (height >= 0 && width >= 0)
            {
                m_deviceHeight = height;
                m_deviceWidth = width;
            }
        }

        public double GetDeviceHeight(bool checkMargins = false)
        {
            if (checkMargins)
            {
                // Height inside the margins, e.g. 800 minus a top of 24 and a bottom of 16 gives
                // 760.
                return m_deviceHeight - m_topMargin - m_bottomMargin;
            }

            return m_deviceHeight;
        }

        public double GetDeviceWidth(bool checkMargins = false)
        {
            if (checkMargins)
            {
                return m_deviceWidth - m_leftMargin - m_rightMargin;
            }

            return m_deviceWidth;
        }

        public double GetResizeGroupSize(Base.TextGroup index)
        {
            return m_factory.GetResizeGroupSize(index);
        }

        public void LoadPagesConfiguration(string sFile)
        {
            string jsonData = LoadJSONData(sFile);

            // Keys of the JSON object become the page names that GetPageConfig looks up.
            m_pagesConfig = JsonConvert.DeserializeObject<Dictionary<string, PageConfig>>(jsonData);
        }

        public PageConfig GetPageConfig(string sName)
        {
            // Unknown names give null; LoadPagesConfiguration must have run first so the
            // dictionary exists.
            if (m_pagesConfig.ContainsKey(sName))
            {
                return m_pagesConfig[sName];
            }

            return null;
        }

        public static PageFactory GetInstance
        {
            get
            {
                if (m_instance == null)
                {
                    m_instance = new PageFactory();
                }
                return m_instance;
            }
        }

        public ElementFactory GetElementFactory()
        {
            return m_factory;
        }

        //Next Page setting methods
        public void SetNextPageName(string nextPage)
        {
            //Just set the name
            m_sNextPage = nextPage;
        }

        public MainPage GetCurrentPage()
        {
            return m_currentPage;
        }

        //Next Page LoadPage methods
        public void SetNextPage(MainPage page)
        {
            // Instance and load in Page Factory the current page
            m_currentPage = page;
        }

        public void DisplayAlert(string sTitle, string sText)
        {
            // Without a current page the alert is dropped; the returned task is not awaited, so
            // this returns before the alert is closed.
            if (m_currentPage != null)
            {
                m_currentPage.DisplayAlert(sTitle, sText, "OK");
            }
        }

        public string GetCurrentPageName()
        {
            return m_sCurPage;
        }

        public string GetNextPageName()
        {
            return m_sNextPage;
        }

        //Load JSON file for current page
        string LoadJSONData(string filename)
        {
            try
            {
                string platformText = "";
                // The platform suffix makes a per-platform file the first choice; other platforms
                // keep an empty suffix and load the plain name.
                switch (Device.RuntimePlatform)
                {
                    case Device.Android:
                        platformText = "_android";
                        break;
                    case Device.UWP:
                        platformText = "_wup";
                        break;
                    case Device.iOS:
                        platformText = "_ios";
                        break;
                }

                // E.g. Home on Android tries Home_android.json.
                return DependencyService.Get<IAssetsManager>().LoadTextFile(filename + platformText + ".json");
            }
            catch (Exception ex)
            {
                // If the platform file fails to load, the plain name with .json is tried; an error
                // here is not caught.
                return DependencyService.Get<IAssetsManager>().LoadTextFile(filename + ".json");
            }
        }

        public string LoadTextFile(string filename)
        {
            try
            {
                string platformText = "";
                switch (Device.RuntimePlatform)
                {
                    case Device.Android:
                        platformText = "_android";
                        break;
                    case Device.UWP:
                        platformText = "_wup";
                        break;
                    case Device.iOS:
                        platformText = "_ios";
                        break;
                }

                // The suffix goes after the whole given name, e.g. data.txt on iOS tries
                // data.txt_ios, then falls back to data.txt.
                return DependencyService.Get<IAssetsManager>().LoadTextFile(filename + platformText);
            }
            catch (Exception ex)
            {
                return DependencyService.Get<IAssetsManager>().LoadTextFile(filename);
            }
        }

        public void LoadNextPage(MainPage page)
        {
            // An empty next name means nothing is queued, so repeated calls do nothing until
            // SetNextPageName is called again.
            if (m_sNextPage.Length > 0)
            {
                // Clean Root element
                if (m_rootElement != null)
                {
                    // The previous page's tree is disposed before it is replaced.
                    m_rootElement.Dispose();
                }
                // Set before the factory runs; it is also the page DisplayAlert uses.
                m_currentPage = page;

                // Load JSON from next Page
                m_sCurPage = m_sNextPage;
                // Clearing the queued name makes each name load only once.
                m_sNextPage = "";

                string jsonData = LoadJSONData(m_sCurPage);

                // Set root elemet with the new page structure
                m_rootElement = JsonConvert.DeserializeObject<LibraryElement>(jsonData);

                // Create Tree structure in the new page
                m_factory.Create(m_rootElement, m_currentPage);

                // Create Absolute Layout using Root Element
                page.GetMainLayout().Children.Add(m_rootElement.m_visualElement, new Rectangle(m_rootElement.PositionX, m_rootElement.PositionY, m_rootElement.SizeX, m_rootElement.SizeY), AbsoluteLayoutFlags.All);

                // Called only after the tree is built and attached, so the page can rely on its
                // elements.
                page.OnLoadFinished();
            }
        }

        public void TapManagement(MainPage page, string argument)
        {
            // Taps are ignored until a callbacks manager is assigned.
            if (m_callbacksManager != null)
            {
                m_callbacksManager.TapManagement(page, argument);
            }
        }

        public void OnWebViewNavigationStart(string sElementName)
        {
            // Shows the named element while navigation runs; OnWebViewNavigationEnd hides it
            // again.
            SetElementVisible(m_rootElement, sElementName, true);
        }

        public void OnWebViewNavigationEnd(string sElementName, WebNavigatedEventArgs e)
        {
            SetElementVisible(m_rootElement, sElementName, false);
            // Successful and cancelled results show no alert.
            if (e.Result == WebNavigationResult.Failure)
            {
                PageFactory.GetInstance.DisplayAlert("Error", "Ha ocurrido un error al cargar la página.");
            }
            else if (e.Result == WebNavigationResult.Timeout)
            {
                PageFactory.GetInstance.DisplayAlert("Error", "Se ha superado el tiempo máximo de espera.");
            }
        }

        void SetElementVisible(LibraryElement node, string sName, bool bVisible)
        {
            if (node != null)
            {
                // A matching node is set and its own children are not searched, but sibling
                // branches still are, so every match not nested inside another match is changed.
                if (node.Name == sName)
                {
                    node.m_visualElement.IsVisible = bVisible;
                }
                else
                {
                    foreach (LibraryElement e in node.Children)
                    {
                        SetElementVisible(e, sName, bVisible);
                    }
                }
            }
        }

        LibraryElement FindChildElement(LibraryElement node, string sName)
        {
            // Depth-first pre-order search: the node is checked before its children, and the first
            // match in child order is returned, or null if none.
            if (node.Name == sName)
            {
                return node;
            }

            foreach(LibraryElement child in node.Children)
            {
                //Busqueda en profundidad.
                LibraryElement find = FindChildElement(child, sName);
                if (find != null)
                {
                    return find;
                }
            }

            return null;
        }

        public LibraryElement GetElement(string sName)
        {
            // Returns null when no page has been loaded yet.
            if (m_rootElement != null)
            {
                return FindChildElement(m_rootElement, sName);
            }

            return null;
        }

        
        public void SetMainActivity(object obj)
        {
            m_androidActivity = obj;
        }

        public object GetMainActivity()
        {
            return m_androidActivity;
        }
    }
}
