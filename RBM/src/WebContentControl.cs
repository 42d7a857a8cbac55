using System;
using System.Windows.Controls;

namespace RBM
{
    /// <summary>
    /// Content of a tab built from the web manifest: a browser that is created on the first
    /// LoadUrl, so tabs never opened cost nothing.
    /// </summary>
    public class WebContentControl : ContentControl
    {
        WebBrowser _browser;

        public void LoadUrl(string url)
        {
            if (_browser == null)
            {
                _browser = new WebBrowser();
                Content = _browser;
            }
            _browser.Navigate(new Uri(url, UriKind.Absolute));
        }
    }
}
