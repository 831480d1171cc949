// Stand-in for the WebView2 runtime (a renderer), not the real thing: fetches the document a
// navigation points at, to learn whether it loads and what its title is. Nothing is rendered and
// no script runs.

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>Outcome of fetching one document.</summary>
    internal sealed class LoadResult
    {
        public bool IsSuccess;
        public CoreWebView2WebErrorStatus WebErrorStatus;

        /// <summary>What the browser would show as the document title (an error page's too).</summary>
        public string Title;

        public static LoadResult Success(string title) =>
            new LoadResult { IsSuccess = true, WebErrorStatus = CoreWebView2WebErrorStatus.Unknown, Title = title };

        public static LoadResult Failure(CoreWebView2WebErrorStatus status, string title) =>
            new LoadResult { IsSuccess = false, WebErrorStatus = status, Title = title };
    }

    internal static class DocumentLoader
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// The title is the first &lt;title&gt; match in the raw markup; a real WebView2 parses the
        /// page and runs its scripts, so a title that a script sets shows there but never here.
        /// </summary>
        private static readonly Regex TitleElement =
            new Regex(@"<title\b[^>]*>(.*?)</title\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// Loads uri: about: pages succeed, file: reads the disk, http(s) hosts in virtualHosts read
        /// the mapped folder, other http(s) addresses go to the network. Never throws.
        /// </summary>
        public static async Task<LoadResult> LoadAsync(Uri uri, IDictionary<string, string> virtualHosts, CancellationToken cancellation)
        {
            try
            {
                if (uri.Scheme == "about")
                    return LoadResult.Success(uri.AbsoluteUri);
                if (uri.IsFile)
                    return LoadFile(uri.LocalPath, uri, allowDirectory: true);
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                {
                    if (virtualHosts.TryGetValue(uri.Host, out string folder))
                    {
                        string relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
                        return LoadFile(Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar)), uri, allowDirectory: false);
                    }
                    return await LoadFromNetworkAsync(uri, cancellation).ConfigureAwait(false);
                }
                // Schemes such as mailto: or custom protocols would be handed to another program.
                return LoadResult.Failure(CoreWebView2WebErrorStatus.Unknown, FallbackTitle(uri));
            }
            catch (Exception)
            {
                return LoadResult.Failure(CoreWebView2WebErrorStatus.UnexpectedError, FallbackTitle(uri));
            }
        }

        private static LoadResult LoadFile(string path, Uri uri, bool allowDirectory)
        {
            if (allowDirectory && Directory.Exists(path))
                return LoadResult.Success(FallbackTitle(uri)); // a browser lists the folder
            if (!File.Exists(path))
                return LoadResult.Failure(CoreWebView2WebErrorStatus.Unknown, FallbackTitle(uri));
            try
            {
                if (IsHtmlFile(path))
                    return LoadResult.Success(TitleOf(File.ReadAllText(path)) ?? FallbackTitle(uri));
                using (File.OpenRead(path)) { } // the document must be readable
                return LoadResult.Success(FallbackTitle(uri));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return LoadResult.Failure(CoreWebView2WebErrorStatus.Unknown, FallbackTitle(uri));
            }
        }

        private static async Task<LoadResult> LoadFromNetworkAsync(Uri uri, CancellationToken cancellation)
        {
            try
            {
                using (HttpResponseMessage response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false))
                {
                    string mediaType = response.Content.Headers.ContentType?.MediaType ?? "";
                    string title = null;
                    if (mediaType.IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0)
                        title = TitleOf(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    title = title ?? FallbackTitle(response.RequestMessage?.RequestUri ?? uri);
                    // An HTTP error status still shows a page, but the navigation is reported as failed.
                    return response.IsSuccessStatusCode
                        ? LoadResult.Success(title)
                        : LoadResult.Failure(CoreWebView2WebErrorStatus.Unknown, title);
                }
            }
            catch (OperationCanceledException)
            {
                var status = cancellation.IsCancellationRequested
                    ? CoreWebView2WebErrorStatus.OperationCanceled
                    : CoreWebView2WebErrorStatus.Timeout; // HttpClient.Timeout elapsed
                return LoadResult.Failure(status, FallbackTitle(uri));
            }
            catch (Exception e) when (e is HttpRequestException || e is WebException || e is SocketException || e is IOException || e is AuthenticationException)
            {
                return LoadResult.Failure(ErrorStatusOf(e), FallbackTitle(uri));
            }
        }

        /// <summary>Maps a network failure (anywhere in the inner-exception chain) to a WebErrorStatus.</summary>
        private static CoreWebView2WebErrorStatus ErrorStatusOf(Exception failure)
        {
            for (Exception e = failure; e != null; e = e.InnerException)
            {
                if (e is WebException web)
                {
                    switch (web.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure:
                        case WebExceptionStatus.ProxyNameResolutionFailure:
                            return CoreWebView2WebErrorStatus.HostNameNotResolved;
                        case WebExceptionStatus.ConnectFailure:
                            return CoreWebView2WebErrorStatus.CannotConnect;
                        case WebExceptionStatus.Timeout:
                            return CoreWebView2WebErrorStatus.Timeout;
                        case WebExceptionStatus.TrustFailure:
                        case WebExceptionStatus.SecureChannelFailure:
                            return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                        case WebExceptionStatus.ConnectionClosed:
                        case WebExceptionStatus.ReceiveFailure:
                        case WebExceptionStatus.SendFailure:
                            return CoreWebView2WebErrorStatus.ConnectionAborted;
                    }
                }
                if (e is SocketException socket)
                {
                    switch (socket.SocketErrorCode)
                    {
                        case SocketError.HostNotFound:
                        case SocketError.NoData:
                        case SocketError.TryAgain:
                            return CoreWebView2WebErrorStatus.HostNameNotResolved;
                        case SocketError.ConnectionRefused:
                        case SocketError.NetworkUnreachable:
                        case SocketError.NetworkDown:
                            return CoreWebView2WebErrorStatus.CannotConnect;
                        case SocketError.HostUnreachable:
                        case SocketError.HostDown:
                            return CoreWebView2WebErrorStatus.ServerUnreachable;
                        case SocketError.TimedOut:
                            return CoreWebView2WebErrorStatus.Timeout;
                        case SocketError.ConnectionReset:
                            return CoreWebView2WebErrorStatus.ConnectionReset;
                        case SocketError.ConnectionAborted:
                            return CoreWebView2WebErrorStatus.ConnectionAborted;
                    }
                }
                if (e is AuthenticationException)
                    return CoreWebView2WebErrorStatus.CertificateIsInvalid;
            }
            return CoreWebView2WebErrorStatus.Unknown;
        }

        private static bool IsHtmlFile(string path)
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            return extension == ".html" || extension == ".htm" || extension == ".xhtml";
        }

        /// <summary>Text of the first &lt;title&gt; element, or null when there is none or it is blank.</summary>
        private static string TitleOf(string html)
        {
            Match match = TitleElement.Match(html ?? "");
            if (!match.Success)
                return null;
            string title = Regex.Replace(WebUtility.HtmlDecode(match.Groups[1].Value), @"\s+", " ").Trim();
            return title.Length == 0 ? null : title;
        }

        /// <summary>Title for a document without one: its file name, else its host, else the address.</summary>
        private static string FallbackTitle(Uri uri)
        {
            string path = (uri.IsFile ? uri.LocalPath : Uri.UnescapeDataString(uri.AbsolutePath)).TrimEnd('/', '\\');
            string name = path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            if (!string.IsNullOrEmpty(name))
                return name;
            return string.IsNullOrEmpty(uri.Host) ? uri.AbsoluteUri : uri.Host;
        }
    }
}
