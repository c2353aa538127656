/*
 * Base popup: an AbsoluteLayout that starts hidden and lets touches pass through, keeps the owning
 * MainPage, and stores a user name and session set by SetUserData. Subclasses can call
 * CreateWarningLayout to build a hidden row with a warning icon and red text. SetMandatoryVisible
 * then shows or hides that row. The row is not attached to any parent here, so the subclass must
 * place it in its own layout.
 */
using Xamarin.Forms;

namespace Ixreza.Popups
{
	public class BasePopup : AbsoluteLayout
    {
		protected AbsoluteLayout m_popupLayout;
		protected StackLayout m_warningLayout;
		protected MainPage m_parent;
		protected string m_sUsername = "";
		protected string m_sSession = "";
		protected bool m_bRefreshing;
		protected CustomLabel m_titleLabel;
		protected AbsoluteLayout m_titleLayout;

		protected double m_headerHeight=100;
		protected double m_footerHeight=100;
		protected double m_maxHeight=1;
		public BasePopup(MainPage parent)
		{
			m_parent = parent;

			// Hidden and input-transparent at creation, so an unshown popup does not block taps on
			// the page beneath it.
			this.IsVisible = false;
			InputTransparent = true;
		}

		public void SetUserData(string name, string session)
		{
			m_sUsername = name;
			m_sSession = session;
		}

		protected override void OnSizeAllocated (double width, double height)
		{
			base.OnSizeAllocated (width, height);
		}

		public virtual void SetMandatoryVisible(bool bVisible)
		{
			// Does nothing until CreateWarningLayout has run, so popups without a warning row can
			// still be called safely.
			if (m_warningLayout != null)
			{
				m_warningLayout.IsVisible = bVisible;
			}
		}

		protected void CreateWarningLayout()
		{
			// Built hidden so it appears only when SetMandatoryVisible(true) is called.
			m_warningLayout = new StackLayout
			{
				HorizontalOptions = LayoutOptions.EndAndExpand,
				Orientation = StackOrientation.Horizontal,
				Spacing = 10,
				IsVisible = false
			};
			Image imgWarning = new Image
			{
				Source = "ic_aviso_campos.png",
				Aspect = Aspect.AspectFit,
				HeightRequest = 20,
				WidthRequest = 20,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};
			m_warningLayout.Children.Add(imgWarning);
			Label lblWarning = new Label
			{
				Text = "CAMPOS OBLIGATORIOS",
				FontSize = 12,
				TextColor = Color.Red,
				FontFamily = Base.s_defaultFontFamily,
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalTextAlignment = TextAlignment.Center,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};
			m_warningLayout.Children.Add(lblWarning);
		}
	}
}
