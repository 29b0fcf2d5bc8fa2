using System;
using System.Windows.Controls;
using Microsoft.Toolkit.Wpf.UI.Controls;

namespace CysaTia
{
    /// <summary>
    /// Address of the page a MarvinsBrowser has navigated to.
    /// </summary>
    public class NavigatedEventArgs : EventArgs
    {
        public NavigatedEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }

    /// <summary>
    /// Embedded browser for the cloud sign-in. PopupBrowser hosts it as its content,
    /// eAREST.authCodeLesen navigates it to the provider's sign-in page and reads the redirect
    /// address from Navigated. The two variants differ only in the control they host.
    /// </summary>
    public abstract class MarvinsBrowser : UserControl
    {
        /// <summary>
        /// Raised after each page (also each redirect) has been reached.
        /// </summary>
        public event EventHandler<NavigatedEventArgs> Navigated;

        public abstract void Navigate(string sUrl);

        protected void OnNavigated(Uri uri)
        {
            Navigated?.Invoke(this, new NavigatedEventArgs(uri));
        }
    }

    /// <summary>
    /// WPF's WebBrowser (Internet Explorer engine; PopupBrowser sets its emulation version in the
    /// registry first). Used for OneDrive and iCloud, whose session cookie must not outlive the
    /// sign-in.
    /// </summary>
    public class MarvinsOldBrowser : MarvinsBrowser
    {
        private readonly WebBrowser webBrowser;

        public MarvinsOldBrowser()
        {
            webBrowser = new WebBrowser();
            webBrowser.Navigated += (sender, e) => OnNavigated(e.Uri);
            Content = webBrowser;
        }

        public override void Navigate(string sUrl)
        {
            webBrowser.Navigate(new Uri(sUrl));
        }
    }

    /// <summary>
    /// The WebViewCompatible control; a page counts as reached when it has finished loading.
    /// </summary>
    public class MarvinsWebViewCompatible : MarvinsBrowser
    {
        private readonly WebViewCompatible webView;

        public MarvinsWebViewCompatible()
        {
            webView = new WebViewCompatible();
            webView.NavigationCompleted += (sender, e) => OnNavigated(e.Uri);
            Content = webView;
        }

        public override void Navigate(string sUrl)
        {
            webView.Navigate(new Uri(sUrl));
        }
    }
}
