// Stand-in for the WebView2 runtime (a renderer), not the real thing: CoreWebView2 with the
// members renraNor uses. Navigations really load their document (see DocumentLoader) and report
// NavigationStarting / NavigationCompleted on the UI message loop, but nothing is rendered and no
// script runs. What the app asks of the page (scripts, posted messages) is recorded in public
// lists, and public Simulate* methods play what a page would do (post a message, open a window,
// ask for a permission), so tests can observe and drive the app.

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        /// <summary>A navigation from its request until it completes.</summary>
        private sealed class PendingNavigation
        {
            public ulong Id;
            public Uri Target;
            /// <summary>History entry it moves to (back, forward, reload); null for a new entry.</summary>
            public int? HistoryIndex;
            /// <summary>NavigationStarting was raised, so a NavigationCompleted is owed.</summary>
            public bool Started;
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
        }

        private readonly SynchronizationContext _ui;
        private readonly CoreWebView2Settings _settings = new CoreWebView2Settings();
        private readonly Dictionary<string, string> _virtualHosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _history = new List<string>();
        private int _historyIndex = -1;
        private ulong _lastNavigationId;
        private PendingNavigation _pending;
        private string _source = "about:blank";
        private string _documentTitle = "about:blank";
        private bool _isSuspended;
        private bool _closed;

        internal CoreWebView2()
        {
            // Events and async results are delivered through the UI thread's message loop, as the
            // real runtime does; the control creates its core on that thread.
            _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;

#pragma warning disable CS0067 // Never raised: there is no browser process that could fail.
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore CS0067

        /// <summary>A navigation committed: Source now names the new document.</summary>
        internal event EventHandler SourceChanged;

        /// <summary>Source, DocumentTitle or the loading state changed (lets the control repaint).</summary>
        internal event EventHandler StateChanged;

        // ---- Recorded for tests (not in the real API) ----

        /// <summary>Every script passed to ExecuteScriptAsync, in order.</summary>
        public List<string> ExecutedScripts { get; } = new List<string>();

        /// <summary>Every script passed to AddScriptToExecuteOnDocumentCreatedAsync, in order.</summary>
        public List<string> DocumentCreatedScripts { get; } = new List<string>();

        /// <summary>Every message the app posted to the page with PostWebMessageAsJson, as given.</summary>
        public List<string> PostedWebMessages { get; } = new List<string>();

        // ---- State ----

        /// <summary>Address of the current document ("about:blank" before the first navigation).</summary>
        public string Source
        {
            get { ThrowIfClosed(); return _source; }
        }

        /// <summary>The current document's &lt;title&gt;, else its file name.</summary>
        public string DocumentTitle
        {
            get { ThrowIfClosed(); return _documentTitle; }
        }

        public CoreWebView2Settings Settings
        {
            get { ThrowIfClosed(); return _settings; }
        }

        /// <summary>Always 0: there is no browser process.</summary>
        public uint BrowserProcessId
        {
            get { ThrowIfClosed(); return 0; }
        }

        public bool IsSuspended
        {
            get { ThrowIfClosed(); return _isSuspended; }
        }

        internal bool CanGoBack => _historyIndex > 0;

        internal bool CanGoForward => _historyIndex >= 0 && _historyIndex < _history.Count - 1;

        internal bool IsNavigating => _pending != null;

        /// <summary>Why the current document failed to load; null when it loaded.</summary>
        internal CoreWebView2WebErrorStatus? CurrentDocumentError { get; private set; }

        // ---- Navigation ----

        public void Navigate(string uri)
        {
            ThrowIfClosed();
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri target))
                throw new ArgumentException("Value does not fall within the expected range.", nameof(uri));
            StartNavigation(target, historyIndex: null);
        }

        internal void GoBack()
        {
            ThrowIfClosed();
            if (CanGoBack)
                StartNavigation(new Uri(_history[_historyIndex - 1]), _historyIndex - 1);
        }

        internal void GoForward()
        {
            ThrowIfClosed();
            if (CanGoForward)
                StartNavigation(new Uri(_history[_historyIndex + 1]), _historyIndex + 1);
        }

        internal void Reload()
        {
            ThrowIfClosed();
            StartNavigation(new Uri(_source), _historyIndex);
        }

        /// <summary>Cancels the navigation in progress; it completes with OperationCanceled.</summary>
        public void Stop()
        {
            ThrowIfClosed();
            AbortPending();
        }

        /// <summary>
        /// Serves https://hostName/... (and http://) from folderPath. accessKind only concerns use by
        /// other origins, which a stand-in without a renderer never sees, so it is not enforced.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            ThrowIfClosed();
            if (string.IsNullOrEmpty(hostName) || string.IsNullOrEmpty(folderPath))
                throw new ArgumentException("Value does not fall within the expected range.");
            _virtualHosts[hostName] = Path.GetFullPath(folderPath);
        }

        private void StartNavigation(Uri target, int? historyIndex)
        {
            AbortPending();
            var navigation = new PendingNavigation { Id = ++_lastNavigationId, Target = target, HistoryIndex = historyIndex };
            _pending = navigation;
            // Never inside the caller's call: the app sets Source, queues work, then waits for events.
            Post(() => BeginNavigation(navigation));
        }

        private void BeginNavigation(PendingNavigation navigation)
        {
            if (_pending != navigation)
                return; // replaced before it started
            navigation.Started = true;
            var starting = new CoreWebView2NavigationStartingEventArgs(navigation.Target.AbsoluteUri, navigation.Id);
            NavigationStarting?.Invoke(this, starting);
            if (_pending != navigation)
                return; // a handler navigated elsewhere or stopped, which completed this one
            if (starting.Cancel)
            {
                _pending = null;
                RaiseCompleted(navigation.Id, LoadResult.Failure(CoreWebView2WebErrorStatus.OperationCanceled, null));
                return;
            }
            StateChanged?.Invoke(this, EventArgs.Empty);

            var hosts = new Dictionary<string, string>(_virtualHosts, StringComparer.OrdinalIgnoreCase);
            Task.Run(() => DocumentLoader.LoadAsync(navigation.Target, hosts, navigation.Cancellation.Token))
                .ContinueWith(load =>
                {
                    LoadResult result = load.Status == TaskStatus.RanToCompletion
                        ? load.Result
                        : LoadResult.Failure(CoreWebView2WebErrorStatus.UnexpectedError, navigation.Target.AbsoluteUri);
                    Post(() => FinishNavigation(navigation, result));
                }, TaskScheduler.Default);
        }

        private void FinishNavigation(PendingNavigation navigation, LoadResult result)
        {
            if (_pending != navigation)
                return; // aborted meanwhile; its completion was already reported
            _pending = null;

            // The document, or the browser's error page for it, is now the current entry.
            string address = navigation.Target.AbsoluteUri;
            if (navigation.HistoryIndex is int index)
            {
                if (index >= 0)
                    _historyIndex = index;
            }
            else if (_historyIndex < 0 || _history[_historyIndex] != address)
            {
                _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
                _history.Add(address);
                _historyIndex = _history.Count - 1;
            }
            _source = address;
            _documentTitle = result.Title;
            CurrentDocumentError = result.IsSuccess ? (CoreWebView2WebErrorStatus?)null : result.WebErrorStatus;
            SourceChanged?.Invoke(this, EventArgs.Empty);

            RaiseCompleted(navigation.Id, result);
        }

        /// <summary>Ends the navigation in progress, if any; one that had started completes as canceled.</summary>
        private void AbortPending()
        {
            PendingNavigation aborted = _pending;
            if (aborted == null)
                return;
            _pending = null;
            aborted.Cancellation.Cancel();
            if (aborted.Started)
                Post(() => RaiseCompleted(aborted.Id, LoadResult.Failure(CoreWebView2WebErrorStatus.OperationCanceled, null)));
        }

        private void RaiseCompleted(ulong navigationId, LoadResult result)
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(navigationId, result.IsSuccess, result.WebErrorStatus));
        }

        // ---- Scripts and messages (recorded; there is no script engine) ----

        /// <summary>Records the script; its result is "null" (JSON), delivered asynchronously.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            ThrowIfClosed();
            ExecutedScripts.Add(javaScript);
            return CompleteLater("null");
        }

        /// <summary>Records the script; the result is its id ("1", "2", ...).</summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            ThrowIfClosed();
            DocumentCreatedScripts.Add(javaScript);
            return CompleteLater(DocumentCreatedScripts.Count.ToString());
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            ThrowIfClosed();
            PostedWebMessages.Add(webMessageAsJson);
        }

        // ---- Suspension ----

        /// <summary>Always succeeds (there is no renderer to freeze) and sets IsSuspended.</summary>
        public Task<bool> TrySuspendAsync()
        {
            ThrowIfClosed();
            _isSuspended = true;
            return CompleteLater(true);
        }

        public void Resume()
        {
            ThrowIfClosed();
            _isSuspended = false;
        }

        // ---- Played page behaviour, for tests (not in the real API) ----

        /// <summary>
        /// Raises WebMessageReceived as if the current page called chrome.webview.postMessage with the
        /// value whose JSON is webMessageAsJson (e.g. "{\"type\":\"x\"}" for an object, "\"text\"" for a
        /// string). Returns the event's arguments.
        /// </summary>
        public CoreWebView2WebMessageReceivedEventArgs SimulateWebMessageAsJson(string webMessageAsJson)
        {
            ThrowIfClosed();
            var args = new CoreWebView2WebMessageReceivedEventArgs(_source, webMessageAsJson);
            WebMessageReceived?.Invoke(this, args);
            return args;
        }

        /// <summary>As SimulateWebMessageAsJson, for a page posting the string message.</summary>
        public CoreWebView2WebMessageReceivedEventArgs SimulateWebMessageAsString(string message)
        {
            return SimulateWebMessageAsJson(JsonString.Encode(message));
        }

        /// <summary>
        /// Raises NewWindowRequested as if the current page called window.open(uri). Returns the event's
        /// arguments (see Handled); an unhandled request opens nothing here.
        /// </summary>
        public CoreWebView2NewWindowRequestedEventArgs SimulateNewWindowRequest(string uri)
        {
            ThrowIfClosed();
            var args = new CoreWebView2NewWindowRequestedEventArgs(uri);
            NewWindowRequested?.Invoke(this, args);
            return args;
        }

        /// <summary>
        /// Raises PermissionRequested as if a page (uri, by default the current document) asked for
        /// permissionKind, e.g. the microphone. Returns the event's arguments (see State, Handled).
        /// </summary>
        public CoreWebView2PermissionRequestedEventArgs SimulatePermissionRequest(CoreWebView2PermissionKind permissionKind, string uri = null)
        {
            ThrowIfClosed();
            var args = new CoreWebView2PermissionRequestedEventArgs(uri ?? _source, permissionKind);
            PermissionRequested?.Invoke(this, args);
            return args;
        }

        // ---- Lifetime ----

        /// <summary>Called when the owning control is disposed: pending work is dropped, members then throw.</summary>
        internal void Close()
        {
            if (_closed)
                return;
            _closed = true;
            _pending?.Cancellation.Cancel();
            _pending = null;
        }

        private void ThrowIfClosed()
        {
            if (_closed)
                throw ClosedError();
        }

        private static Exception ClosedError() =>
            new InvalidOperationException("CoreWebView2 members cannot be accessed after the WebView2 control is disposed.");

        /// <summary>Runs action on the UI message loop later, unless the core has been closed by then.</summary>
        private void Post(Action action)
        {
            _ui.Post(_ => { if (!_closed) action(); }, null);
        }

        /// <summary>A task that gets result on the UI message loop later (or fails if closed by then).</summary>
        private Task<T> CompleteLater<T>(T result)
        {
            var completion = new TaskCompletionSource<T>();
            _ui.Post(_ =>
            {
                if (_closed)
                    completion.TrySetException(ClosedError());
                else
                    completion.TrySetResult(result);
            }, null);
            return completion.Task;
        }
    }
}
