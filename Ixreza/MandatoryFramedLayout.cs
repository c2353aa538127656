/*
 * Framed layout that can mark itself mandatory by turning its border red and telling its owning
 * popup, then restore its earlier border color when cleared.
 */
using Xamarin.Forms;

namespace Ixreza
{
    public class MandatoryFramedLayout : FramedLayout
    {
        protected bool m_bShowMandatory;
        protected Color m_normalBorderColor = Color.White;
        protected Popups.BasePopup m_parent;
        public MandatoryFramedLayout(View element, Popups.BasePopup parent, Color? color = null, Color? borderColor = null, bool bLayout = true)
            : base(element, color, borderColor, bLayout)
        {
            m_parent = parent;
        }

        public void SetParent(Popups.BasePopup parent)
        {
            m_parent = parent;
        }

        public void SetMandatoryVisible(bool bVisible)
        {
            // The current color is saved only while not already marked, so the red border is never
            // saved as the normal one.
            if (!m_bShowMandatory)
            {
                m_normalBorderColor = this.BorderColor;
            }

            m_bShowMandatory = bVisible;
            if (m_bShowMandatory)
            {
                m_parent.SetMandatoryVisible(true);
            }
            this.BorderColor = m_bShowMandatory ? Color.Red : m_normalBorderColor;
        }
    }
}
