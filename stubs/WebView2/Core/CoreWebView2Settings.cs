// Stand-in for the WebView2 runtime (a renderer), not the real thing: the settings renraNor sets.
// They are only stored; there is no browser for them to affect.

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Settings
    {
        internal CoreWebView2Settings()
        {
        }

        /// <summary>Whether the page's right-click menu is shown (true by default, as in WebView2).</summary>
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }
}
