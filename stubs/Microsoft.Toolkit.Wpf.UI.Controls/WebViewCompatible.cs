// Stand-in for Microsoft.Toolkit.Wpf.UI.Controls.WebViewCompatible (package
// Microsoft.Toolkit.Wpf.UI.Controls.WebView, not served here). It hosts WPF's own WebBrowser as
// its Content and passes on its navigation events.
using System;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Microsoft.Toolkit.Wpf.UI.Controls
{
    public class WebViewCompatible : UserControl
    {
        private readonly WebBrowser _browser;

        public WebViewCompatible()
        {
            _browser = new WebBrowser();
            _browser.Navigating += Browser_Navigating;
            _browser.LoadCompleted += Browser_LoadCompleted;
            Content = _browser;
        }

        /// <summary>
        /// Raised before a navigation; setting Cancel stops it.
        /// </summary>
        public event EventHandler<WebViewControlNavigationStartingEventArgs> NavigationStarting;

        /// <summary>
        /// Raised when a page has finished loading.
        /// </summary>
        public event EventHandler<WebViewControlNavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// The page shown; setting it navigates there.
        /// </summary>
        public Uri Source
        {
            get { return _browser.Source; }
            set { _browser.Source = value; }
        }

        public void Navigate(Uri source)
        {
            _browser.Navigate(source);
        }

        private void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            WebViewControlNavigationStartingEventArgs args = new WebViewControlNavigationStartingEventArgs(e.Uri);
            NavigationStarting?.Invoke(this, args);
            if (args.Cancel)
                e.Cancel = true;
        }

        private void Browser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            NavigationCompleted?.Invoke(this, new WebViewControlNavigationCompletedEventArgs(e.Uri));
        }
    }

    public sealed class WebViewControlNavigationStartingEventArgs : EventArgs
    {
        internal WebViewControlNavigationStartingEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }

        public bool Cancel { get; set; }
    }

    public sealed class WebViewControlNavigationCompletedEventArgs : EventArgs
    {
        internal WebViewControlNavigationCompletedEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }
}
