using System.Windows;
using System.Windows.Controls;

namespace RBM.Controls
{
    /// <summary>
    /// Panel of share and rate links shown below the main window's tabs. Its content is given
    /// by the window; RateLink is the rate link's address, which the window shows as its tool tip.
    /// </summary>
    public class MarketingSharePopUp : ContentControl
    {
        public static readonly DependencyProperty RateLinkProperty = DependencyProperty.Register(
            "RateLink", typeof(string), typeof(MarketingSharePopUp), new PropertyMetadata(null));

        public string RateLink
        {
            get { return (string)GetValue(RateLinkProperty); }
            set { SetValue(RateLinkProperty, value); }
        }
    }
}
