/*
 * Opens and drives an embedded lesson viewer inside a tab of the main form, using WebView2 pages
 * that show the lesson's resources. OpenPdfClassTabAsync takes a JSON open request and does one of
 * several things: it reuses the current session's tab, switches to a cached or newly added viewer,
 * navigates the active viewer in place, or rebuilds the whole tab. Navigation events then mark
 * viewers ready. Once the active viewer finishes loading, the view commands that were queued in
 * _pdfClassPending are replayed into the page through ApplyPdfClassCommandAsync. Messages posted
 * by the page come back through PdfClassWebMessageReceived. Shared fields such as
 * _pdfClassWebView, _pdfClassReady and _pdfClassNavigationId always describe whichever viewer is
 * currently active.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace renraNor
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Injected into every document of the first viewer. It attaches media event listeners to
        /// each video element and posts a 'pdfClassMediaLog' message to the host on every event,
        /// and PdfClassWebMessageReceived writes those messages to the debug log. The
        /// __aicMediaLogAttached flag marks a video as handled, so the one-second re-scan only adds
        /// listeners to videos that were inserted later and never adds a second set to the same
        /// video.
        /// </summary>
        private const string PdfClassMediaLogScript = @"
                (function(){
                    function report(name, detail){
                        try { chrome.webview.postMessage({ type:'pdfClassMediaLog', name:name, detail:String(detail||''), href:location.href }); } catch(e) {}
                    }
                    function attach(){
                        var videos=document.querySelectorAll('video');
                        for(var i=0;i<videos.length;i++){
                            var v=videos[i];
                            if(v.__aicMediaLogAttached) continue;
                            v.__aicMediaLogAttached=true;
                            ['loadedmetadata','canplay','playing','pause','stalled','waiting','error'].forEach(function(n){
                                v.addEventListener(n,function(){
                                    var d='readyState='+v.readyState+', networkState='+v.networkState+', currentTime='+v.currentTime;
                                    if(v.error) d+=', mediaError='+v.error.code;
                                    report(n,d);
                                });
                            });
                        }
                    }
                    document.addEventListener('DOMContentLoaded',attach);
                    setInterval(attach,1000);
                })();";

        /// <summary>
        /// Handles one open request. The order of checks matters. An empty content URL aborts. For
        /// the same session as the open tab, the method tries four routes in turn: a cached viewer
        /// for the resource, a new per-resource viewer, a same-URL re-open, and in-place
        /// navigation. Anything else closes the old tab and builds a new container. Every route
        /// ends with the tab record registered for the session and URL.
        /// </summary>
        private async Task OpenPdfClassTabAsync(string payload)
        {
            string sessionId = GetJsonString(payload, "sessionId");
            // May replace both the payload and the session id, so every later read uses the
            // normalized values.
            payload = NormalizePdfClassSessionForSamePlan(payload, ref sessionId);
            string pdfUrl = GetJsonString(payload, "pdfUrl");
            string contentUrl = ResolvePdfClassContentUrl(payload, pdfUrl, out string incomingResourceType);
            bool incomingIsWeb = IsPdfClassWebResourceType(incomingResourceType);
            string incomingResourceId = GetJsonString(payload, "fusionActiveResourceId");
            string previousActiveResourceId = _pdfClassActiveResourceId;
            // The chosen action is written back into the payload, so commands queued from it carry
            // the action along.
            string resourceAction = ResolvePdfClassResourceAction(payload, sessionId);
            payload = WithPdfClassResourceAction(payload, resourceAction);
            PdfClassDebugLog.Write("PDF_RESOURCE_ACTION action=" + resourceAction + ", session=" + sessionId + ", resource=" + incomingResourceId + ", previousActive=" + previousActiveResourceId + ", knownTabs=" + _pdfClassResourceTabLabels.Count.ToString(), null);
            LogPdfClassUiState("OpenPdfClassTabAsync:entry");

            try
            {
                // Sets pdfClassPending to "0" under the current user's Software\clfplatform key,
                // creating the key if needed. A registry failure is swallowed so that the open
                // still proceeds.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\clfplatform"))
                {
                    key?.SetValue("pdfClassPending", "0");
                }
            }
            catch
            {
            }

            // This exit comes after the registry write but before any tab, viewer or field
            // changes.
            if (string.IsNullOrWhiteSpace(contentUrl))
            {
                PdfClassDebugLog.Write("PDF_RESOURCE_OPEN_SKIPPED empty contentUrl. type=" + incomingResourceType + ", resource=" + incomingResourceId, null);
                return;
            }

            // A second open for the session already on screen reuses the existing tab instead of
            // rebuilding it.
            if (_pdfClassTab != null && string.Equals(_pdfClassSessionId, sessionId, StringComparison.Ordinal))
            {
                UpdatePdfClassResourceTabs(payload);
                tabControl.SelectedTab = _pdfClassTab;
                ApplyPdfClassFullLayout();
                string resourceKey = NormalizePdfClassResourceKey(incomingResourceId, contentUrl);
                // Cache hit. The viewer for this resource already exists, so nothing is navigated
                // or created.
                if (_pdfClassResourceViewers.TryGetValue(resourceKey, out PdfClassResourceViewerState cachedViewer))
                {
                    RegisterPdfClassTabRecord(sessionId, contentUrl);
                    // When students may navigate freely and have picked a different resource than
                    // the teacher's incoming one, the student's current view stays on screen. Only
                    // the tab visuals refresh to show the teacher's choice.
                    bool keepStudentSelection = _pdfClassStudentNavigationAllowed && !string.IsNullOrWhiteSpace(_pdfClassStudentSelectedResourceId) && !string.Equals(_pdfClassStudentSelectedResourceId, incomingResourceId, StringComparison.Ordinal);
                    if (keepStudentSelection)
                    {
                        PdfClassDebugLog.Write("PDF_STUDENT_FREE_KEEP current=" + _pdfClassStudentSelectedResourceId + ", teacher=" + incomingResourceId + ", route=cache", null);
                        RefreshPdfClassResourceTabVisuals();
                    }
                    else
                    {
                        ActivatePdfClassResourceViewer(cachedViewer, payload);
                    }
                    return;
                }

                if (!string.IsNullOrWhiteSpace(incomingResourceId) && _pdfClassTab != null)
                {
                    // No cached viewer matched, so a viewer is created for the incoming resource.
                    // The check above guarantees the resource id is non-blank here.
                    PdfClassResourceViewerState viewer = await CreatePdfClassResourceViewerAsync(incomingResourceId, contentUrl, incomingResourceType);
                    bool preserveStudent = _pdfClassStudentNavigationAllowed && !string.IsNullOrWhiteSpace(_pdfClassStudentSelectedResourceId) && !string.Equals(_pdfClassStudentSelectedResourceId, incomingResourceId, StringComparison.Ordinal);
                    RegisterPdfClassTabRecord(sessionId, contentUrl);
                    if (preserveStudent)
                    {
                        // Preloads the teacher's resource hidden, so a later switch to it needs no
                        // fresh load. The student's visible viewer and the active-viewer fields
                        // stay untouched.
                        viewer.WebView.Visible = false;
                        viewer.WebView.Source = new Uri(contentUrl);
                        PdfClassDebugLog.Write("PDF_STUDENT_FREE_PRELOAD resource=" + incomingResourceId + ", current=" + _pdfClassStudentSelectedResourceId + ", url=" + contentUrl, null);
                        RefreshPdfClassResourceTabVisuals();
                    }
                    else
                    {
                        // Makes the new viewer the only visible one. The tab bar is raised again
                        // so the viewer does not cover it.
                        foreach (PdfClassResourceViewerState other in _pdfClassResourceViewers.Values)
                        {
                            other.WebView.Visible = false;
                        }
                        viewer.WebView.Visible = true;
                        viewer.WebView.BringToFront();
                        _pdfClassResourceTabBar?.BringToFront();
                        _pdfClassWebView = viewer.WebView;
                        _pdfClassCurrentUrl = contentUrl;
                        _pdfClassReady = false;
                        // A navigation id of 0 tells PdfClassNavigationCompleted to accept the
                        // next completion rather than treat it as stale. Pending commands are
                        // cleared so that commands aimed at the previous viewer are not replayed
                        // into this one.
                        _pdfClassNavigationId = 0ul;
                        _pdfClassPending.Clear();
                        if (!incomingIsWeb)
                        {
                            // The view command is queued before Source is set, so it runs in
                            // NavigationCompleted once the page has loaded. Web resources are
                            // skipped because their completion clears the queue.
                            QueuePdfClassCommand(135, payload);
                        }
                        viewer.WebView.Source = new Uri(contentUrl);
                    }
                    PdfClassDebugLog.Write("PDF_RESOURCE_" + resourceAction.ToUpperInvariant() + " ADD_VIEWER session=" + sessionId + ", resource=" + incomingResourceId + ", url=" + contentUrl + ", preserveStudent=" + preserveStudent.ToString(), null);
                    return;
                }

                // The comparison trims both URLs, ignores case and treats null as empty, so "
                // Doc.PDF" matches "doc.pdf".
                bool sameUrl = string.Equals((_pdfClassCurrentUrl ?? string.Empty).Trim(), (contentUrl ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
                if (sameUrl)
                {
                    RegisterPdfClassTabRecord(sessionId, contentUrl);
                    bool resourceChanged = !string.IsNullOrWhiteSpace(incomingResourceId) && !string.Equals(previousActiveResourceId, incomingResourceId, StringComparison.Ordinal);
                    if (resourceChanged && _pdfClassWebView?.CoreWebView2 != null)
                    {
                        PdfClassDebugLog.Write("PDF_RESOURCE_" + resourceAction.ToUpperInvariant() + " SAME_URL_APPLY session=" + sessionId + ", resource=" + incomingResourceId, null);
                        if (!incomingIsWeb)
                        {
                            QueuePdfClassCommand(135, payload);
                        }
                    }
                    else if (!_pdfClassReady && _pdfClassWebView?.CoreWebView2 != null)
                    {
                        PdfClassDebugLog.Write("PDF_OPEN_DUPLICATE_RECOVERY session=" + sessionId + ", url=" + contentUrl, null);
                        SchedulePdfClassNavigationRecovery(sessionId, contentUrl, "duplicate-open");
                    }
                    else
                    {
                        PdfClassDebugLog.Write("PDF_RESOURCE_SWITCH_NOOP session=" + sessionId + ", resource=" + incomingResourceId + ", url=" + contentUrl, null);
                    }
                    return;
                }

                // Without a live CoreWebView2 an in-place switch cannot work, so control falls
                // through to the full rebuild below.
                if (_pdfClassWebView?.CoreWebView2 == null)
                {
                    PdfClassDebugLog.Write("PDF_INPLACE_SWITCH_FALLBACK_RECREATE session=" + sessionId + ", oldUrl=" + _pdfClassCurrentUrl + ", newUrl=" + contentUrl, null);
                }
                else
                {
                    // In-place switch. The existing active viewer is reused and only its URL
                    // changes. Bumping the generation changes the value that
                    // SchedulePdfClassNavigationRecovery captures, and the recovery attempt
                    // counter is reset so this load gets its own single recovery.
                    long inplaceGeneration = Interlocked.Increment(ref _pdfClassOpenGeneration);
                    _pdfClassReady = false;
                    _pdfClassNavigationRecoveryAttempt = 0;
                    _pdfClassPending.Clear();
                    _pdfClassCurrentUrl = contentUrl;
                    _pdfClassNavigationId = 0ul;
                    // The tag holds the prefix, then the session id, a '|' and the URL. For
                    // example, session s1 with url file.pdf gives prefix + "s1|file.pdf".
                    _pdfClassTab.Tag = PdfClassTabRecordPrefix + sessionId + "|" + contentUrl;
                    RegisterPdfClassTabRecord(sessionId, contentUrl);
                    PdfClassDebugLog.Write("PDF_RESOURCE_" + resourceAction.ToUpperInvariant() + " INPLACE generation=" + inplaceGeneration.ToString() + ", session=" + sessionId + ", resource=" + incomingResourceId + ", url=" + contentUrl, null);
                    _pdfClassWebView.Source = new Uri(contentUrl);
                    if (!incomingIsWeb)
                    {
                        QueuePdfClassCommand(135, payload);
                    }
                    return;
                }
            }

            // Full rebuild path. _pdfClassReplacingSession is raised only while the previous tab
            // closes, and the finally block lowers it even if ClosePdfClassTab throws.
            long generation = Interlocked.Increment(ref _pdfClassOpenGeneration);
            _pdfClassReplacingSession = true;
            try
            {
                if (_pdfClassTab != null && !string.IsNullOrWhiteSpace(_pdfClassSessionId))
                {
                    ClosePdfClassTab(_pdfClassSessionId);
                }
            }
            finally
            {
                _pdfClassReplacingSession = false;
            }
            PdfClassDebugLog.Write("PDF_RESOURCE_OPEN CREATE_CONTAINER generation=" + generation.ToString() + ", session=" + sessionId + ", resource=" + incomingResourceId, null);

            // Records whether any real content tabs existed and which tab was selected, captured
            // before the lesson tab is added.
            _pdfClassOpenedOnEmptyWorkspace = CountPdfClassRealContentTabs() == 0;
            _tabBeforePdfClass = tabControl.SelectedTab;
            // Restores and raises the main window so the lesson appears even when the form was
            // hidden or minimized.
            if (!Visible)
            {
                Show();
            }
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            BringToFront();
            Activate();

            _pdfClassSessionId = sessionId;
            // The plan id falls back to "planId" when "fusionPlanId" is blank. Session aliases are
            // cleared only when the plan changes, so aliases from the same plan survive a rebuild.
            string fusionPlanId = GetJsonString(payload, "fusionPlanId");
            if (string.IsNullOrWhiteSpace(fusionPlanId))
            {
                fusionPlanId = GetJsonString(payload, "planId");
            }
            if (!string.Equals(_pdfClassFusionPlanId, fusionPlanId, StringComparison.Ordinal))
            {
                _pdfClassSessionAliases.Clear();
            }
            _pdfClassFusionPlanId = fusionPlanId;
            _pdfClassCurrentUrl = contentUrl;
            _pdfClassNavigationId = 0ul;
            _pdfClassReady = false;
            _pdfClassNavigationRecoveryAttempt = 0;
            _pdfClassPending.Clear();
            // The command is queued before the WebView2 even exists. It is replayed when the first
            // navigation of the new viewer completes.
            if (!incomingIsWeb)
            {
                QueuePdfClassCommand(135, payload);
            }

            Microsoft.Web.WebView2.WinForms.WebView2 webView = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
            TabPage tab = new TabPage(PdfClassTabDisplayTitle)
            {
                Name = "tab_pdf_class",
                Tag = PdfClassTabRecordPrefix + sessionId + "|" + contentUrl
            };
            // The resource tab bar and viewer host are built fresh for this container. The lesson
            // layout places the bar and host together, and the viewer host receives the WebView2.
            _pdfClassResourceTabLabels.Clear();
            _pdfClassResourceTabBar = CreatePdfClassResourceTabBar();
            _pdfClassViewerHost = new Panel();
            _pdfClassLessonLayout = CreatePdfClassLessonLayout(_pdfClassResourceTabBar, _pdfClassViewerHost);
            _pdfClassViewerHost.Controls.Add(webView);
            tab.Controls.Add(_pdfClassLessonLayout);
            _pdfClassWebView = webView;
            _pdfClassTab = tab;
            LogPdfClassUiState("OpenPdfClassTabAsync:before-add");
            // Tab host events are ensured before the page is added, and the page is added before
            // UpdatePdfClassResourceTabs and the selection change run against it.
            EnsurePdfClassTabHostEvents();
            tabControl.TabPages.Add(tab);
            UpdatePdfClassResourceTabs(payload);
            tabControl.SelectedTab = tab;
            ApplyPdfClassFullLayout();
            RegisterPdfClassTabRecord(sessionId, contentUrl);
            LogPdfClassUiState("OpenPdfClassTabAsync:after-add");
            // Queues EnsurePdfClassTabSelected to run after the current message handling, which
            // gives a second selection attempt once the tab control has processed the add.
            BeginInvoke(new Action(EnsurePdfClassTabSelected));

            string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AIClass", "PdfClassWebView2");
            Directory.CreateDirectory(userDataFolder);
            CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
            // All lesson views share one profile folder under local application data. Autoplay
            // without a user gesture lets shared videos start when the teacher plays them.
            // After each wait below, an open that arrived meanwhile may have closed or replaced
            // this view (its initialization then fails); the newer open owns the tab and the
            // viewer cache, so this one stops.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
            if (!ReferenceEquals(webView, _pdfClassWebView)) return;
            try { await webView.EnsureCoreWebView2Async(environment); }
            catch (InvalidOperationException) when (!ReferenceEquals(webView, _pdfClassWebView)) { }
            if (!ReferenceEquals(webView, _pdfClassWebView)) return;
            // Browser context menus are enabled only for web-type resources, not for document
            // viewers.
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = incomingIsWeb;
            // Grants clipboard-read permission automatically, and only for web-type resources.
            // Every other permission request keeps the state WebView2 assigned, and exceptions in
            // the handler are ignored.
            webView.CoreWebView2.PermissionRequested += (_, args) =>
            {
                try
                {
                    if (incomingIsWeb && string.Equals(args.PermissionKind.ToString(), "ClipboardRead", StringComparison.OrdinalIgnoreCase))
                    {
                        args.State = CoreWebView2PermissionState.Allow;
                    }
                }
                catch
                {
                }
            };
            // Registered before the first navigation at the end of this method, so the first
            // document already gets the media logger.
            await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(PdfClassMediaLogScript);
            if (!ReferenceEquals(webView, _pdfClassWebView)) return;
            // A failed browser process is logged with the session and readiness. Nothing is
            // recovered here.
            webView.CoreWebView2.ProcessFailed += (sender, args) =>
            {
                PdfClassDebugLog.Write("WebView2 ProcessFailed. kind=" + args.ProcessFailedKind.ToString() + ", session=" + _pdfClassSessionId + ", ready=" + _pdfClassReady.ToString(), null);
            };
            // NavigationStarting is hooked on the CoreWebView2, while NavigationCompleted is
            // hooked on the WinForms control. The two handlers therefore receive different sender
            // types.
            webView.CoreWebView2.WebMessageReceived += PdfClassWebMessageReceived;
            webView.CoreWebView2.NavigationStarting += PdfClassNavigationStarting;
            webView.NavigationCompleted += PdfClassNavigationCompleted;

            // The viewer cache is reset to contain just this first viewer. It is keyed by the
            // normalized resource key, so a later open of the same resource takes the cache-hit
            // route.
            string initialKey = NormalizePdfClassResourceKey(incomingResourceId, contentUrl);
            _pdfClassResourceViewers.Clear();
            _pdfClassResourceViewers[initialKey] = new PdfClassResourceViewerState
            {
                ResourceId = initialKey,
                Url = contentUrl,
                ResourceType = incomingResourceType,
                WebView = webView,
                Ready = false
            };
            PdfClassDebugLog.Write("PDF_RESOURCE_CACHE_BIND_INITIAL resource=" + initialKey + ", url=" + contentUrl, null);
            webView.Source = new Uri(contentUrl);
        }

        /// <summary>
        /// Tracks the latest navigation id. The id is stored on the matching viewer state, but it
        /// becomes the shared _pdfClassNavigationId only when the sender is the active viewer.
        /// Exceptions are swallowed so the event never fails.
        /// </summary>
        private void PdfClassNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                // Every viewer records its own navigation id, including background ones, so
                // switching to it later can restore the id.
                // This event comes from the CoreWebView2, not from the WebView2 control.
                PdfClassResourceViewerState state = _pdfClassResourceViewers.Values.FirstOrDefault(x => ReferenceEquals(x.WebView.CoreWebView2, sender));
                if (state != null)
                {
                    state.NavigationId = e.NavigationId;
                }
                // A background viewer's navigation must not overwrite the active id, or the active
                // viewer's completion would be discarded as stale.
                if (sender != _pdfClassWebView?.CoreWebView2)
                {
                    PdfClassDebugLog.Write("PDF_NAVIGATION_START_BACKGROUND navigationId=" + e.NavigationId.ToString() + ", uri=" + e.Uri, null);
                    return;
                }
                _pdfClassNavigationId = e.NavigationId;
                PdfClassDebugLog.Write("PDF_NAVIGATION_START navigationId=" + e.NavigationId.ToString() + ", session=" + _pdfClassSessionId + ", url=" + e.Uri, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Marks viewers ready and, for the active viewer, finishes the load. It drops stale
        /// completions, requests recovery on failure, applies layout, signals the page and replays
        /// queued commands. As an async void event handler, it runs each await back on the UI
        /// thread.
        /// </summary>
        private async void PdfClassNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            LogPdfClassUiState("NavigationCompleted");
            PdfClassResourceViewerState state = FindPdfClassResourceViewer(sender as Microsoft.Web.WebView2.WinForms.WebView2);
            // A background viewer can become ready here too, so switching to it later restores
            // Ready without waiting for another load.
            if (state != null && e.IsSuccess)
            {
                state.Ready = true;
            }
            if (sender != _pdfClassWebView)
            {
                PdfClassDebugLog.Write("PDF_NAVIGATION_COMPLETED_BACKGROUND success=" + e.IsSuccess.ToString() + ", resource=" + (state?.ResourceId ?? "<unknown>"), null);
                return;
            }
            // An id of 0 accepts any completion. Otherwise only the navigation recorded as latest
            // counts. For example, if navigation 7 started after navigation 6, the completion of 6
            // is ignored.
            if (_pdfClassNavigationId != 0ul && e.NavigationId != _pdfClassNavigationId)
            {
                PdfClassDebugLog.Write("PDF_NAVIGATION_COMPLETED_STALE ignoredNavigationId=" + e.NavigationId.ToString() + ", currentNavigationId=" + _pdfClassNavigationId.ToString() + ", session=" + _pdfClassSessionId, null);
                return;
            }
            if (!e.IsSuccess || _pdfClassWebView == null)
            {
                PdfClassDebugLog.Write("NavigationCompleted failed. success=" + e.IsSuccess.ToString() + ", webError=" + e.WebErrorStatus.ToString() + ", session=" + _pdfClassSessionId, null);
                // This shares SchedulePdfClassNavigationRecovery's limit of one recovery until a
                // new open, or a successful load, resets the counter.
                SchedulePdfClassNavigationRecovery(_pdfClassSessionId, _pdfClassCurrentUrl, "navigation-failed:" + e.WebErrorStatus.ToString());
                return;
            }

            ApplyPdfClassFullLayout();
            _pdfClassReady = true;
            if (state != null)
            {
                state.Ready = true;
                state.NavigationId = e.NavigationId;
            }
            _pdfClassNavigationRecoveryAttempt = 0;
            try
            {
                // The page is told the bridge is ready only when it defines pdfClassBridgeReady.
                // Script errors are ignored so the command replay still runs.
                await _pdfClassWebView.ExecuteScriptAsync("window.pdfClassBridgeReady && window.pdfClassBridgeReady();");
            }
            catch
            {
            }
            await EnsurePdfClassPowerPointSinglePageModeAsync(state, "navigation-completed");

            // Web resources do not take the queued view commands. The queue is dropped and the
            // event timer is not started.
            if (state != null && IsPdfClassWebResourceType(state.ResourceType))
            {
                _pdfClassPending.Clear();
                PdfClassDebugLog.Write("PDF_WEB_INTERNAL_READY resource=" + state.ResourceId + ", url=" + state.Url, null);
                return;
            }

            // Drains the queue first in, first out, awaiting each command, so page and permission
            // commands reach the page in the order they arrived.
            while (_pdfClassPending.Count > 0)
            {
                (byte command, string commandPayload) = _pdfClassPending.Dequeue();
                await ApplyPdfClassCommandAsync(command, commandPayload);
            }
            StartPdfClassEventTimer();
        }

        /// <summary>
        /// Requests at most one recovery run for the current load. It does nothing once the page is
        /// ready, when no CoreWebView2 exists, or when the URL is blank. The run happens on the
        /// thread pool and receives the open generation that was current when it was scheduled.
        /// </summary>
        private void SchedulePdfClassNavigationRecovery(string sessionId, string url, string reason)
        {
            if (_pdfClassReady || _pdfClassWebView?.CoreWebView2 == null || string.IsNullOrWhiteSpace(url))
            {
                return;
            }
            // The counter is reset to 0 by each new open, by an in-place switch and by a
            // successful completion, so each load gets one attempt.
            if (_pdfClassNavigationRecoveryAttempt >= 1)
            {
                return;
            }
            int attempt = ++_pdfClassNavigationRecoveryAttempt;
            long expectedGeneration = Interlocked.Read(ref _pdfClassOpenGeneration);
            PdfClassDebugLog.Write("PDF_NAVIGATION_RECOVERY_SCHEDULED attempt=" + attempt.ToString() + ", reason=" + reason + ", session=" + sessionId, null);
            Task.Run(() => RunPdfClassNavigationRecoveryAsync(sessionId, url, reason, attempt, expectedGeneration));
        }

        /// <summary>
        /// Turns a command byte and its JSON payload into a call to a page function and runs it in
        /// the active viewer. Each call falls back to a 'missing:...' string when the page does not
        /// define the function, and the result is not inspected. Malformed JSON and script failures
        /// are caught and logged. Commands 139 and any unlisted byte produce no script.
        /// </summary>
        private async Task ApplyPdfClassCommandAsync(byte command, string payload)
        {
            if (_pdfClassWebView?.CoreWebView2 == null)
            {
                return;
            }
            try
            {
                string script;
                switch (command)
                {
                    case 135:
                    case 136:
                        using (JsonDocument document = JsonDocument.Parse(payload))
                        {
                            JsonElement root = document.RootElement;
                            // Page and scroll defaults apply when fields are missing or
                            // unparsable. A page of 2.5 fails TryGetInt32, so the page becomes 1.
                            int page = GetJsonInt(root, "page", 1);
                            double scroll = GetJsonDouble(root, "scroll", 0d);
                            double zoom = GetJsonDouble(root, "zoom", 1d);
                            bool follow = GetJsonBool(root, "follow", true);
                            bool wasNavigationAllowed = _pdfClassStudentNavigationAllowed;
                            // "follow" set to true locks students to the teacher, and false lets
                            // them navigate freely, so the policy is recomputed on every view
                            // command.
                            _pdfClassStudentNavigationAllowed = !follow;
                            // When students go from free navigation back to following, the student
                            // selection snaps to the teacher's resource. If that viewer is cached,
                            // it becomes the only visible viewer, and the active fields adopt its
                            // cached URL, readiness and navigation id.
                            if (follow && wasNavigationAllowed)
                            {
                                _pdfClassStudentSelectedResourceId = _pdfClassTeacherActiveResourceId;
                                if (!string.IsNullOrWhiteSpace(_pdfClassTeacherActiveResourceId) && _pdfClassResourceViewers.TryGetValue(_pdfClassTeacherActiveResourceId, out PdfClassResourceViewerState teacherViewer))
                                {
                                    foreach (PdfClassResourceViewerState viewer in _pdfClassResourceViewers.Values)
                                    {
                                        viewer.WebView.Visible = viewer == teacherViewer;
                                    }
                                    _pdfClassWebView = teacherViewer.WebView;
                                    _pdfClassCurrentUrl = teacherViewer.Url;
                                    _pdfClassReady = teacherViewer.Ready;
                                    _pdfClassNavigationId = teacherViewer.NavigationId;
                                    teacherViewer.WebView.Visible = true;
                                    teacherViewer.WebView.BringToFront();
                                    PdfClassDebugLog.Write("PDF_STUDENT_FOLLOW_ON_RESYNC resource=" + _pdfClassTeacherActiveResourceId, null);
                                }
                            }
                            if (wasNavigationAllowed != _pdfClassStudentNavigationAllowed)
                            {
                                RefreshPdfClassResourceTabVisuals();
                                PdfClassDebugLog.Write("PDF_STUDENT_NAV_POLICY follow=" + follow.ToString() + ", navigationAllowed=" + _pdfClassStudentNavigationAllowed.ToString() + ", teacher=" + _pdfClassTeacherActiveResourceId + ", student=" + _pdfClassStudentSelectedResourceId, null);
                            }

                            PdfClassResourceViewerState activeViewer = FindPdfClassResourceViewer(_pdfClassWebView);
                            bool isPowerPoint = activeViewer != null && IsPdfClassPowerPointResourceType(activeViewer.ResourceType);
                            // For resources that IsPdfClassPowerPointResourceType matches, scroll
                            // and zoom are forced to 0 and 1 and visibleRatio to 0, so only the
                            // page number moves the view.
                            if (isPowerPoint)
                            {
                                scroll = 0d;
                                zoom = 1d;
                            }
                            double visibleRatio = isPowerPoint ? 0d : GetJsonDouble(root, "visibleRatio", 0d);
                            // isPlaying counts as present only when it is a boolean or a string,
                            // and the page receives null when it is absent. A string that
                            // bool.TryParse rejects, such as "yes", is still present and so
                            // becomes false.
                            bool hasIsPlaying = root.TryGetProperty("isPlaying", out JsonElement isPlayingElement)
                                && (isPlayingElement.ValueKind == JsonValueKind.True || isPlayingElement.ValueKind == JsonValueKind.False || isPlayingElement.ValueKind == JsonValueKind.String);
                            bool isPlaying = GetJsonBool(root, "isPlaying", false);
                            string isPlayingArgument = hasIsPlaying ? (isPlaying ? "true" : "false") : "null";
                            // Numbers use the invariant culture so decimals keep '.' and never a
                            // ',' that would split the arguments. For example, page 3, scroll
                            // 0.25, zoom 1.5, follow true, ratio 0 and no isPlaying give
                            // pdfClassSetView(3,0.25,1.5,true,0,null).
                            script = "window.pdfClassSetView ? window.pdfClassSetView("
                                + page.ToString(CultureInfo.InvariantCulture) + ","
                                + scroll.ToString(CultureInfo.InvariantCulture) + ","
                                + zoom.ToString(CultureInfo.InvariantCulture) + ","
                                + (follow ? "true" : "false") + ","
                                + visibleRatio.ToString(CultureInfo.InvariantCulture) + ","
                                + isPlayingArgument + ") : 'missing:pdfClassSetView';";
                            if (isPowerPoint)
                            {
                                PdfClassDebugLog.Write("PDF_PPT_VIEW page=" + page.ToString() + ", follow=" + follow.ToString() + ", resource=" + (activeViewer?.ResourceId ?? string.Empty) + ", type=" + (activeViewer?.ResourceType ?? string.Empty), null);
                            }
                        }
                        break;
                    case 137:
                        // The payload is passed through as a JSON literal that is also a valid
                        // script expression.
                        script = "window.pdfClassAddStroke ? window.pdfClassAddStroke(" + ToPdfClassScriptArgument(payload) + ") : 'missing:pdfClassAddStroke';";
                        break;
                    case 138:
                        script = "window.pdfClassClear ? window.pdfClassClear(" + ToPdfClassScriptArgument(payload) + ") : 'missing:pdfClassClear';";
                        break;
                    case 140:
                        using (JsonDocument document = JsonDocument.Parse(payload))
                        {
                            JsonElement root = document.RootElement;
                            bool allowed = GetJsonBool(root, "allowed", false);
                            bool submitAllowed = GetJsonBool(root, "submitAllowed", false);
                            string authorName = GetJsonString(root, "authorName");
                            string inkColor = GetJsonString(root, "inkColor");
                            string clientId = GetJsonString(root, "clientId");
                            string ownerId = GetJsonString(root, "ownerId");
                            // Each string is JSON-serialized, so quotes and backslashes in names
                            // or ids become escaped script string literals. Missing fields arrive
                            // as empty strings.
                            script = "window.pdfClassSetStudentPermission ? window.pdfClassSetStudentPermission("
                                + (allowed ? "true" : "false") + ","
                                + JsonSerializer.Serialize(authorName) + ","
                                + JsonSerializer.Serialize(inkColor) + ","
                                + JsonSerializer.Serialize(clientId) + ","
                                + JsonSerializer.Serialize(ownerId) + ","
                                + (submitAllowed ? "true" : "false") + ") : 'missing:pdfClassSetStudentPermission';";
                        }
                        break;
                    case 139:
                        return;
                    default:
                        return;
                }
                await _pdfClassWebView.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {
                PdfClassDebugLog.Write("PDF Class operation failed.", ex);
            }
        }

        /// <summary>
        /// Returns compact JSON re-serialized from the payload, or an empty string for a blank
        /// payload, in which case the page function is called with no arguments. Invalid JSON
        /// throws, and the caller catches and logs it.
        /// </summary>
        private static string ToPdfClassScriptArgument(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
            {
                return string.Empty;
            }
            using (JsonDocument document = JsonDocument.Parse(payload))
            {
                return JsonSerializer.Serialize(document.RootElement);
            }
        }

        /// <summary>
        /// Accepts a JSON integer or a numeric string. For example, 4 and "4" both give 4, while
        /// 4.5, true or a missing property give defaultValue.
        /// </summary>
        private static int GetJsonInt(JsonElement root, string propertyName, int defaultValue)
        {
            if (!root.TryGetProperty(propertyName, out JsonElement element))
            {
                return defaultValue;
            }
            if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out int value))
            {
                return value;
            }
            if (element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), out value))
            {
                return value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Accepts a JSON number or a string parsed with the invariant culture, so "1.5" gives 1.5
        /// whatever the machine's locale. Anything else gives defaultValue.
        /// </summary>
        private static double GetJsonDouble(JsonElement root, string propertyName, double defaultValue)
        {
            if (!root.TryGetProperty(propertyName, out JsonElement element))
            {
                return defaultValue;
            }
            if (element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out double value))
            {
                return value;
            }
            if (element.ValueKind == JsonValueKind.String && double.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Accepts JSON true or false, or a string that bool.TryParse reads, such as "True". A
        /// value like "1" or 1 gives defaultValue.
        /// </summary>
        private static bool GetJsonBool(JsonElement root, string propertyName, bool defaultValue)
        {
            if (!root.TryGetProperty(propertyName, out JsonElement element))
            {
                return defaultValue;
            }
            if (element.ValueKind == JsonValueKind.True)
            {
                return true;
            }
            if (element.ValueKind == JsonValueKind.False)
            {
                return false;
            }
            if (element.ValueKind == JsonValueKind.String && bool.TryParse(element.GetString(), out bool value))
            {
                return value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Never returns null. A missing property gives an empty string, and a non-string value
        /// gives JsonElement.ToString(), so 42 becomes "42" and an object becomes its raw JSON
        /// text.
        /// </summary>
        private static string GetJsonString(JsonElement root, string propertyName)
        {
            if (!root.TryGetProperty(propertyName, out JsonElement element))
            {
                return string.Empty;
            }
            if (element.ValueKind != JsonValueKind.String)
            {
                return element.ToString();
            }
            return element.GetString() ?? string.Empty;
        }

        /// <summary>
        /// Dispatches messages posted by page scripts by their "type" field, matched without regard
        /// to case: clipboard requests, student events and media logs. Non-object messages and
        /// unknown types are ignored. A non-string type makes GetString throw, and the catch then
        /// drops the message.
        /// </summary>
        private void PdfClassWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                using (JsonDocument document = JsonDocument.Parse(e.WebMessageAsJson))
                {
                    JsonElement root = document.RootElement;
                    if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out JsonElement typeElement))
                    {
                        return;
                    }
                    string type = typeElement.GetString() ?? string.Empty;
                    if (string.Equals(type, "activityBoardClipboardRequest", StringComparison.OrdinalIgnoreCase))
                    {
                        string requestId = root.TryGetProperty("requestId", out JsonElement requestIdElement)
                            ? requestIdElement.GetString() ?? string.Empty
                            : string.Empty;
                        // The sender of this event is the CoreWebView2, so the response goes back
                        // to the same page that asked.
                        SendActivityBoardClipboardResponse(sender as CoreWebView2, requestId);
                    }
                    else if (string.Equals(type, "pdfClassStudentEvent", StringComparison.OrdinalIgnoreCase) && root.TryGetProperty("payload", out JsonElement eventPayload))
                    {
                        // The student event's payload is forwarded as raw JSON text without being
                        // re-parsed.
                        SendPdfClassStudentEvent(eventPayload.GetRawText());
                    }
                    else if (string.Equals(type, "pdfClassMediaLog", StringComparison.OrdinalIgnoreCase))
                    {
                        PdfClassDebugLog.Write("Media event. " + root.GetRawText(), null);
                    }
                }
            }
            catch
            {
            }
        }
    }
}
