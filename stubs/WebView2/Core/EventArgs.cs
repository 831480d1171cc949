// Stand-in for the WebView2 runtime (a renderer), not the real thing: the event argument types
// renraNor reads, with the real names and signatures. Like the real ones they have no public
// constructor; the stand-in's CoreWebView2 creates them.

using System;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId)
        {
            Uri = uri;
            NavigationId = navigationId;
        }

        /// <summary>The address being navigated to.</summary>
        public string Uri { get; }

        /// <summary>Identifies this navigation; the matching NavigationCompleted carries the same id.</summary>
        public ulong NavigationId { get; }

        /// <summary>Set to true to cancel; the navigation then completes with OperationCanceled.</summary>
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(ulong navigationId, bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            NavigationId = navigationId;
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public ulong NavigationId { get; }

        public bool IsSuccess { get; }

        /// <summary>Unknown when the navigation succeeded.</summary>
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _json;

        internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
        {
            Source = source;
            _json = webMessageAsJson;
        }

        /// <summary>Address of the document that posted the message.</summary>
        public string Source { get; }

        /// <summary>The message as JSON: a string message arrives as a JSON string literal.</summary>
        public string WebMessageAsJson => _json;

        /// <summary>
        /// The message when the page posted a string. Like the real method it throws ArgumentException
        /// for any other kind of message (an object, a number ...).
        /// </summary>
        public string TryGetWebMessageAsString()
        {
            if (JsonString.TryDecode(_json, out string message))
                return message;
            throw new ArgumentException("Value does not fall within the expected range.");
        }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        /// <summary>Address the page wants to open in a new window.</summary>
        public string Uri { get; }

        /// <summary>True when the host took care of the request, so no window is opened.</summary>
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind permissionKind)
        {
            Uri = uri;
            PermissionKind = permissionKind;
        }

        /// <summary>Origin of the page asking.</summary>
        public string Uri { get; }

        public CoreWebView2PermissionKind PermissionKind { get; }

        /// <summary>The host's answer; Default leaves it to the browser's own prompt.</summary>
        public CoreWebView2PermissionState State { get; set; }

        /// <summary>True when the host answered, so the browser shows no prompt.</summary>
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind processFailedKind)
        {
            ProcessFailedKind = processFailedKind;
        }

        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }
}
