/*
 * Carries out tap commands that pages send as colon-separated strings. The first segment picks the
 * family: URI opens an external link or map, Navigate pushes, swaps or pops pages, and
 * CustomCallback shows a warning or passes the action back to the page. Before each navigation,
 * PageFactory is told which page name or page comes next. Pages link back through m_prevPage,
 * which the pop branches walk to find their target.
 */
using System;
using Xamarin.Forms;

namespace Ixreza.Droid
{
    public class PageCallbacksManager : IPageCallbacksManager
    {
        public PageCallbacksManager()
        {
        }

        /// <summary>
        /// Does nothing on this platform.
        /// </summary>
        public void SetCurrentUWPPage(object page)
        {
        }

        /// <summary>
        /// A null page, or one whose taps are disabled, ignores the command. TapCallback is not
        /// awaited, so this returns before navigation finishes.
        /// </summary>
        public void TapManagement(MainPage page , string argument)
        {
            if(page != null && page.IsTapEnabled())
            {
                TapCallback(page, argument);
            }
        }

        /// <summary>
        /// Being async void, this cannot be awaited and its exceptions do not reach TapManagement.
        /// </summary>
        private async void TapCallback(MainPage page, string argument)
        {
            // The split is on every colon, so a URI's own colons produce extra segments. For that
            // reason the URI branches rebuild the tail with Substring. For example, URI:tel:123
            // gives the segments URI, tel and 123.
            string[] arguments = argument.Split(new[]{':'});

            // Each family needs at least two segments; shorter commands and unknown first segments
            // do nothing.
            if (arguments[0] == "URI" && arguments.Length >= 2)
            {
                if (arguments[1] == "geo")
                {
                    // For geo, everything after URI:geo: is appended to the maps base address. The
                    // offset is 3 + 1 + 3 + 1 = 8, so URI:geo:place appends place.
                    await Xamarin.Essentials.Launcher.OpenAsync(new Uri("http://maps.google.com/" + argument.Substring(arguments[0].Length + 1 + arguments[1].Length + 1)));
                }
                else
                {
                    try
                    {
                        // Other URIs open everything after the first colon, e.g. URI:tel:123 opens
                        // tel:123. A malformed URI or failed launch is swallowed by the empty
                        // catch.
                        await Xamarin.Essentials.Launcher.OpenAsync(new Uri(argument.Substring(arguments[0].Length + 1)));
                    }
                    catch
                    {
                    }
                }
            }
            else if (arguments[0] == "Navigate" && arguments.Length >= 2)
            {
                
                    // Push records the third segment as the next page name, then pushes a generic
                    // MainPage with the current page as its previous page.
                    if (arguments[1] == "Push" && arguments.Length >= 3)
                    {
                        PageFactory.GetInstance.SetNextPageName(arguments[2]);
                        await page.Navigation.PushAsync(new MainPage(page));
                    }
                    else if (arguments[1] == "CustomPush" && arguments.Length >= 3)
                    {
                        // CustomPush maps the third segment to a dedicated page class. Each branch
                        // records the name first and then pushes the page with the current page as
                        // its previous one. An unmatched name does nothing.
                        if(arguments[2] == "OptionsPage")
                        {
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.OptionsPage(page));
                        }
                        else if (arguments[2] == "MessagesListPage")
                        {
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.MessagesListPage(page));
                        }
                        else if (arguments[2] == "ViewMessagePage")
                        {
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.ViewMessagePage(page));
                        }
                        else if (arguments[2] == "RecomendationsPage")
                        {
                            // The command is spelled RecomendationsPage while the class is
                            // RecommendationsPage; senders must use the spelling matched here.
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.RecommendationsPage(page));
                        }
                        else if (arguments[2] == "ViewRecomendationPage")
                        {
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.ViewRecomendationPage(page));
                        }
                        else if (arguments[2] == "ReservationsListPage")
                        {
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.ReservationsListPage(page));
                        }
                        else if (arguments[2] == "ViewReservationPage")
                        {
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.ViewReservationPage(page));
                        }
                        else if (arguments[2] == "CalendarPage")
                        {
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.CalendarPage(page));
                        }
                        else if (arguments[2] == "AskReservationPage")
                        {
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.AskReservationPage(page));
                        }
                        else if (arguments[2] == "ContactPage")
                        {
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.ContactPage(page));
                        }
                        else if (arguments[2] == "LOPDPage")
                        {
                            // LOPDPage has no class of its own. It sets the recommendation id to
                            // 100 and reuses ViewRecomendationPage, while the recorded page name
                            // stays LOPDPage.
                            AppManager.GetInstance.SetRecomendationId(100);
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.ViewRecomendationPage(page));
                        }
                        else if (arguments[2] == "AdminMenuPage")
                        {
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.AdminMenuPage(page));
                        }
                        else if (arguments[2] == "AdminClassroomPage")
                        {
                            // AdminClassroomPage opens AdminSchedulesPage, recorded under the name
                            // AdminClassroomPage.
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.AdminSchedulesPage(page));
                        }
                        else if (arguments[2] == "AdminCalendarPage")
                        {
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.AdminCalendarPage(page));
                        }
                        else if (arguments[2] == "AdminReservationsPage")
                        {
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.AdminReservationsPage(page));
                        }
                        else if (arguments[2] == "AdminHolidaysPage")
                        {
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.AdminHolidaysPage(page));
                        }
                        else if (arguments[2] == "AdminUsersPage")
                        {
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.AdminUsersPage(page));
                        }
                        else if (arguments[2] == "AdminNotificationsPage")
                        {
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.AdminNotificationsPage(page));
                        }
                        else if (arguments[2] == "ForgottenPassPage")
                        {
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.ForgottenPassPage(page));
                        }
                        else if (arguments[2] == "RegisterUserPage")
                        {
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.RegisterUserPage(page));
                        }
                        else if (arguments[2] == "EnterCodePage")
                        {
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.EnterCodePage(page));
                        }
                        else if (arguments[2] == "ConfirmAccountPage")
                        {
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.ConfirmAccountPage(page));
                        }
                        else if (arguments[2] == "ChangePassPage")
                        {
                            PageFactory.GetInstance.SetNextPageName(arguments[2]);
                            await page.Navigation.PushAsync(new Views.ChangePassPage(page));
                        }

                }
                else if (arguments[1] == "Switch" && arguments.Length >= 3)
                {
                        // Switch swaps the current page without changing stack depth. The new page
                        // is inserted below it, taking the current page's previous page as its
                        // own, and then the current page is popped. Only three targets are
                        // handled.
                        if (arguments[2] == "ConfirmAccountPage")
                        {
                            PageFactory.GetInstance.SetNextPageName("ConfirmAccountPage");
                            page.Navigation.InsertPageBefore(new Views.ConfirmAccountPage(page.m_prevPage), page);
                            await page.Navigation.PopAsync();
                        }
                        else if (arguments[2] == "OptionsPage")
                        {
                            PageFactory.GetInstance.SetNextPageName("OptionsPage");
                            page.Navigation.InsertPageBefore(new Views.OptionsPage(page.m_prevPage), page);
                            await page.Navigation.PopAsync();
                        }
                        else if (arguments[2] == "EnterCodePage")
                        {
                            PageFactory.GetInstance.SetNextPageName("EnterCodePage");
                            page.Navigation.InsertPageBefore(new Views.EnterCodePage(page.m_prevPage), page);
                            await page.Navigation.PopAsync();
                        }
                }
                else if (arguments[1] == "Pop")
                {
                    // Pop:-2 goes back two pages, but only when two previous pages exist. The
                    // previous page is removed and the current page popped, landing on the page
                    // two back. Without both ancestors nothing happens.
                    if(arguments.Length == 3 && arguments[2] == "-2")
                    {
                        if(page.m_prevPage != null && page.m_prevPage.m_prevPage != null)
                        {
                            PageFactory.GetInstance.SetNextPage(page.m_prevPage.m_prevPage);
                            page.Navigation.RemovePage(page.m_prevPage);
                            await page.Navigation.PopAsync();
                        }
                    }
                    else
                    {
                        // Any other Pop form goes back one page and records the previous page as
                        // the next one.
                        PageFactory.GetInstance.SetNextPage(page.m_prevPage);
                        await page.Navigation.PopAsync();
                    }
                }
                else if (arguments[1] == "PopToRoot")
                {
                    // PopToRoot:-2 stops one page above the root. Walking back from the previous
                    // page, it removes pages while two more ancestors remain, then pops the
                    // current page. Example: stack Root, A, B, C with C current; B is removed
                    // because A and Root remain, A stops the walk, A is recorded and C is popped,
                    // leaving Root, A.
                    if (arguments.Length > 2 && arguments[2] == "-2")
                    {
                        MainPage popToRootPage = page.m_prevPage;
                        while(popToRootPage != null && popToRootPage.m_prevPage != null && popToRootPage.m_prevPage.m_prevPage != null)
                        {
                            page.Navigation.RemovePage(popToRootPage);
                            popToRootPage = popToRootPage.m_prevPage;
                        }
                        PageFactory.GetInstance.SetNextPage(popToRootPage);
                        await page.Navigation.PopAsync();
                    }
                    else
                    {
                        // Plain PopToRoot walks m_prevPage to the first page, records it as next,
                        // and pops to the navigation root.
                        MainPage popToRootPage = page;
                        while(popToRootPage.m_prevPage != null)
                        {
                            popToRootPage = popToRootPage.m_prevPage;
                        }
                        PageFactory.GetInstance.SetNextPage(popToRootPage);
                        await page.Navigation.PopToRootAsync();
                    }
                }

            }
            else if (arguments[0] == "CustomCallback" && arguments.Length >= 2)
            {
                if (arguments[1] == "CloseApp")
                {
                    // CloseApp shows a warning alert on the page PageFactory reports as current.
                    await PageFactory.GetInstance.GetCurrentPage().DisplayAlert("Aviso", "La aplicación no puede continuar si no se acepta el acuerdo legal.", "OK");
                }
                else
                {
                    // Other callbacks go to the page with the action name and the third segment,
                    // or null when there is none; any later segments are dropped.
                    page.CustomCallback(arguments[1], arguments.Length > 2 ? arguments[2] : null);
                }
            }
        }
    }
}
