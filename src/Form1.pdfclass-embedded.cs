/*
 * Embeds a lesson viewer tab into the form's tab shell and moves commands from a background pipe
 * loop onto the UI thread. Commands given to PostPdfClassCommandToUi are either posted with
 * BeginInvoke to HandlePdfClassCommandAsync, or held in _pdfClassUiPending until the window handle
 * exists and the shell is ready. Two flags gate draining that queue and the READY|1 reply on the
 * pipe: _pdfClassUiReady, set after Shown, and _pdfClassShellReady, set once tabControl sits
 * inside paneltabcontrol. An OPEN that arrives before the shell exists makes the window visible
 * and either waits for the WebSetup already running or starts one. The remaining helpers rewrite
 * JSON payloads, lay out the resource tab bar, shorten tab titles and keep the normal browser
 * chrome while the lesson tab exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using System.Windows.Forms;

namespace renraNor
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Builds a one-line snapshot of the shell: the readiness flags, whether tabControl is a
        /// child of paneltabcontrol, and each tab as Text#hash[Tag]. RuntimeHelpers.GetHashCode
        /// gives reference identity and ignores any overridden GetHashCode, so two snapshots show
        /// whether a control instance was replaced. Missing controls appear as 0, -1 or
        /// "&lt;null&gt;".
        /// </summary>
        private string DescribePdfClassUiState(string stage)
        {
            try
            {
                int formHash = RuntimeHelpers.GetHashCode(this);
                int tabControlHash = tabControl == null ? 0 : RuntimeHelpers.GetHashCode(tabControl);
                int panelHash = paneltabcontrol == null ? 0 : RuntimeHelpers.GetHashCode(paneltabcontrol);
                bool attached = paneltabcontrol != null && tabControl != null && paneltabcontrol.Controls.Contains(tabControl);
                string parent = tabControl?.Parent?.Name ?? "<null>";
                string selected = tabControl?.SelectedTab?.Text ?? "<null>";
                int count = tabControl?.TabPages.Count ?? -1;
                string tabs = tabControl == null
                    ? "<null>"
                    : string.Join(",", tabControl.TabPages.Cast<TabPage>().Select(t =>
                        t.Text + "#" + RuntimeHelpers.GetHashCode(t) + "[" + Convert.ToString(t.Tag) + "]"));
                return
                    "STATE " + stage +
                    ": form=" + formHash +
                    ", handle=" + IsHandleCreated +
                    ", visible=" + Visible +
                    ", shownReady=" + _pdfClassUiReady +
                    ", shellReady=" + _pdfClassShellReady +
                    ", initialPending=" + _pdfClassInitialLaunchPending +
                    ", tabControl=" + tabControlHash +
                    ", panel=" + panelHash +
                    ", attached=" + attached +
                    ", parent=" + parent +
                    ", count=" + count +
                    ", selected=" + selected +
                    ", pdfTab=" + (_pdfClassTab == null ? 0 : RuntimeHelpers.GetHashCode(_pdfClassTab)) +
                    ", tabs=" + tabs;
            }
            catch (Exception ex)
            {
                // A failure while reading control state is folded into the returned text, so the
                // method always returns a string instead of throwing.
                return "STATE " + stage + " failed: " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        private void LogPdfClassUiState(string stage)
        {
        }

        /// <summary>
        /// Runs once: _pdfClassPipeCts doubles as the already-initialized marker, so a second call
        /// returns before anything is re-wired or a second pipe loop is started.
        /// </summary>
        private void InitializePdfClassIntegration()

        {
            if (_pdfClassPipeCts != null) return;
            // Captures the launch-pending state now; IsPdfClassPendingOrActive keeps treating this
            // captured flag as pending even if IsPdfClassLaunchPending later reports false.
            _pdfClassInitialLaunchPending = IsPdfClassLaunchPending();
            LogPdfClassUiState("InitializePdfClassIntegration");
            RemoveStalePdfClassTabRecords();
            _pdfClassPipeCts = new CancellationTokenSource();
            // Each handler is removed before it is added, so repeated wiring can never leave a
            // duplicate subscription that would run a handler twice per event.
            HandleCreated -= PdfClassForm_HandleCreated;
            HandleCreated += PdfClassForm_HandleCreated;
            FormClosing -= PdfClassDiagnostic_FormClosing;
            FormClosing += PdfClassDiagnostic_FormClosing;
            FormClosed -= PdfClassDiagnostic_FormClosed;
            FormClosed += PdfClassDiagnostic_FormClosed;
            Shown -= PdfClassForm_Shown;
            Shown += PdfClassForm_Shown;
            // The pipe loop runs on a thread-pool thread and is not awaited; its token comes from
            // _pdfClassPipeCts, so cancelling that source is the way to stop it.
            _ = Task.Run(() => PdfClassPipeLoopAsync(_pdfClassPipeCts.Token));
        }
        /// <summary>
        /// The body is posted with BeginInvoke, so it runs after the Shown handler has returned and
        /// the message loop picks it up.
        /// </summary>
        private void PdfClassForm_Shown(object sender, EventArgs e)

        {
            LogPdfClassUiState("Shown:event-entry");
            BeginInvoke(new Action(() =>

            {
                // UI readiness is set unconditionally, but draining the queue, the READY reply and
                // tab selection also need the shell; if the shell is not ready yet,
                // MarkPdfClassShellReady does them later.
                _pdfClassUiReady = true;
                LogPdfClassUiState("Shown:begininvoke");
                if (_pdfClassShellReady)
                {
                    FlushPdfClassUiPending();
                    SendPdfClassReadyIfPossible();
                    EnsurePdfClassTabSelected();
                }
            }));
        }
        /// <summary>
        /// Accepts the shell only once, and only when tabControl is live, is listed in
        /// paneltabcontrol.Controls and has paneltabcontrol as its parent. Otherwise it returns
        /// without changing any state, so a later call can try again.
        /// </summary>
        private void MarkPdfClassShellReady()

        {
            LogPdfClassUiState("MarkShellReady:entry");
            if (_pdfClassShellReady) return;
            bool validShell =
                tabControl != null &&
                !tabControl.IsDisposed &&
                paneltabcontrol != null &&
                paneltabcontrol.Controls.Contains(tabControl) &&
                tabControl.Parent == paneltabcontrol;

            if (!validShell)
                return;

            _pdfClassShellReady = true;
            // Completes the task that EnsurePdfClassShellForOpenAsync waits on; TrySetResult makes
            // a second completion harmless.
            _pdfClassShellReadyTcs.TrySetResult(true);
            LogPdfClassUiState("MarkShellReady:accepted");

            // Also sets UI readiness, so a shell that becomes valid does not wait for the Shown
            // callback. Queued commands are posted before READY is sent, and the lesson tab is
            // selected last.
            _pdfClassUiReady = true;
            FlushPdfClassUiPending();
            SendPdfClassReadyIfPossible();
            EnsurePdfClassTabSelected();
        }
        /// <summary>
        /// True while a launch is pending, either captured at initialization or reported now, or
        /// while the lesson tab still belongs to a live tabControl.
        /// </summary>
        private bool IsPdfClassPendingOrActive()
        {
            if (_pdfClassInitialLaunchPending || IsPdfClassLaunchPending())
                return true;
            return _pdfClassTab != null &&
                   tabControl != null &&
                   !tabControl.IsDisposed &&
                   tabControl.TabPages.Contains(_pdfClassTab);
        }
        private void SendPdfClassReadyIfPossible()
        {
            try
            {
                // READY is sent only when both flags are set. The writer and pipe are read into
                // locals so the checks and the write use the same instances even if the fields
                // change meanwhile.
                if (!_pdfClassUiReady || !_pdfClassShellReady) return;
                var writer = _pdfClassWriter;
                var pipe = _pdfClassPipe;
                if (writer == null || pipe == null || !pipe.IsConnected) return;
                // Locks on the writer instance so this line cannot interleave with any other write
                // that locks the same object.
                lock (writer)
                    writer.WriteLine("READY|1");
            }
            catch (Exception ex)
            {
                // A failed write, for example on a pipe that disconnected after IsConnected was
                // checked, is logged and not rethrown.
                PdfClassDebugLog.Write("PDF Class operation failed.", ex);
            }
        }
        private void EnsurePdfClassTabSelected()
        {
            // Does nothing unless the lesson tab is still a page of tabControl. Otherwise it
            // selects the tab and moves keyboard focus to tabControl.
            if (_pdfClassTab == null || !tabControl.TabPages.Contains(_pdfClassTab)) return;
            tabControl.SelectedTab = _pdfClassTab;
            _pdfClassTab.Select();
            tabControl.Focus();
        }


        /// <summary>
        /// The handle now exists, so BeginInvoke can be used; FlushPdfClassUiPending still returns
        /// early while the shell is not ready.
        /// </summary>
        private void PdfClassForm_HandleCreated(object? sender, EventArgs e)
        {
            LogPdfClassUiState("HandleCreated");
            FlushPdfClassUiPending();
        }
        /// <summary>
        /// Never touches controls directly, only BeginInvoke or the locked pending queue. Routes,
        /// in order: an early OPEN triggers shell setup; anything without a handle or a ready shell
        /// is queued; everything else is dispatched to HandlePdfClassCommandAsync.
        /// </summary>
        private void PostPdfClassCommandToUi(byte command, string payload)
        {
            try
            {
                if (IsDisposed || Disposing) return;
                // The first OPEN can arrive while the hidden child is creating
                // the same WebView2 shell it needs to open the PDF tab.  Keep it
                // in the UI queue and let the WebView2 callback flush it once
                // the shell is ready, rather than discarding a perfectly valid
                // mode/lesson launch command.
                if (command == (byte)PdfClassCommand.Open && IsHandleCreated && !_pdfClassShellReady)
                {
                    // Runs on the UI thread: the shell is prepared first, then
                    // HandlePdfClassOpenAfterShellAsync either opens the tab or puts the OPEN back
                    // in the queue.
                    BeginInvoke(new Action(async () =>
                    {
                        await EnsurePdfClassShellForOpenAsync();
                        await HandlePdfClassOpenAfterShellAsync(payload);
                    }));
                    return;
                }
                // Commands wait here until both the handle and the shell exist. The queue is
                // drained from the HandleCreated, Shown, shell-ready and after-open paths.
                if (!IsHandleCreated || !_pdfClassShellReady)
                {
                    LogPdfClassUiState("PostCommand:queue cmd=" + command);
                    lock (_pdfClassUiPendingSync)
                        _pdfClassUiPending.Enqueue((command, payload));
                    return;
                }

                // Handle and shell are both ready, so the command is posted to run on the UI
                // thread.
                BeginInvoke(new Action(() =>
                {
                    HandlePdfClassCommandAsync(command, payload);
                }));
            }
            catch (InvalidOperationException)
            {
                // BeginInvoke throws InvalidOperationException when the window has no handle, for
                // example if it was destroyed after the check above. The command is queued instead
                // of dropped.
                lock (_pdfClassUiPendingSync)
                    _pdfClassUiPending.Enqueue((command, payload));
            }
            catch (Exception ex)
            {
                PdfClassDebugLog.Write("PDF Class operation failed.", ex);
            }
        }
        /// <summary>
        /// Makes the form visible and maximized. If WebSetup is already running, it waits at most
        /// 5000 ms for _pdfClassShellReadyTcs; otherwise it runs WebSetup itself. Only when the
        /// shell is ready afterwards does it apply the internet-only lesson condition and bring the
        /// form forward.
        /// </summary>
        private async Task EnsurePdfClassShellForOpenAsync()
        {
            if (_pdfClassShellReady) return;
            try
            {
                // Marks a launch as pending so IsPdfClassPendingOrActive reports true while setup
                // is in progress.
                _pdfClassInitialLaunchPending = true;
                Show();
                Opacity = 1;
                WindowState = FormWindowState.Maximized;
                if (isWebSetupStarted)
                {
                    // WebSetup is already executing and owns its one-time UI
                    // initialization.  A second WebSetup here can falsely mark the
                    // shell invalid and make the first virtual/real lesson OPEN wait
                    // until mouse movement wakes the UI thread.  Wait extremely briefly
                    // for that in-flight initialization, never create a duplicate setup.
                    var completed = await Task.WhenAny(_pdfClassShellReadyTcs.Task, Task.Delay(5000));
                    // A timeout is only logged; execution continues to the readiness check below,
                    // which decides whether to return early.
                    if (completed != _pdfClassShellReadyTcs.Task || !_pdfClassShellReady)
                    {
                        PdfClassDebugLog.Write("PDF_SHELL_WAIT_TIMEOUT open deferred; shell initialization still in progress.");
                    }
                }
                else
                {
                    await WebSetup();
                }
                if (!_pdfClassShellReady)
                {
                    // WebSetup can return before WebView2/tab shell construction
                    // finishes.  The OPEN command is then deferred until the
                    // Fusion DOM-ready callback completes the shell and flushes
                    // the pending command.  Do not show/install a default-shell
                    // window, because that Form1 is intentionally non-visible.
                    PdfClassDebugLog.Write("PDF_SHELL_NOT_READY after WebSetup; OPEN remains pending.");
                    return;
                }
                // Reached only when the shell is ready, so the lesson condition is applied to a
                // constructed shell before the window is raised.
                ApplyPdfClassInternetOnlyLessonCondition();
                BringToFront();
                Activate();
            }
            catch (Exception ex)
            {
                PdfClassDebugLog.Write("PDF Class operation failed.", ex);
            }
        }
        /// <summary>
        /// Rechecks readiness because shell setup may have returned early. An OPEN that still
        /// cannot run is queued for MarkPdfClassShellReady to flush. After opening, the other
        /// queued commands are posted, READY is sent and the lesson tab is selected.
        /// </summary>
        private async Task HandlePdfClassOpenAfterShellAsync(string payload)
        {
            if (!_pdfClassShellReady)
            {
                // Defensive fallback: never let an unexpectedly early shell-ready
                // notification discard the very first lesson OPEN.
                lock (_pdfClassUiPendingSync) _pdfClassUiPending.Enqueue(((byte)PdfClassCommand.Open, payload));
                return;
            }
            await OpenPdfClassTabAsync(payload);
            FlushPdfClassUiPending();
            SendPdfClassReadyIfPossible();
            EnsurePdfClassTabSelected();
        }
        private void FlushPdfClassUiPending()
        {
            // An early return leaves the queue untouched, so a later call with the handle and
            // shell ready still finds every command.
            if (!IsHandleCreated || !_pdfClassShellReady || IsDisposed || Disposing) return;
            List<(byte Command, string Payload)> pending;
            // Takes a snapshot and clears the queue under the lock, so the handlers run outside
            // it. Commands enqueued while they run go into the emptied queue for the next flush.
            lock (_pdfClassUiPendingSync)
            {
                if (_pdfClassUiPending.Count == 0) return;
                pending = _pdfClassUiPending.ToList();
                _pdfClassUiPending.Clear();
            }
            LogPdfClassUiState("FlushPending count=" + pending.Count);
            foreach (var item in pending)
                BeginInvoke(new Action(() => HandlePdfClassCommandAsync(item.Command, item.Payload)));
        }

        /// <summary>
        /// Async void, so callers cannot await it; this try/catch is the only place its failures
        /// are seen. OPEN and CLOSE act at once. Other commands first get their session id
        /// normalized, then wait in _pdfClassPending until the viewer WebView exists and
        /// _pdfClassReady is set.
        /// </summary>
        private async void HandlePdfClassCommandAsync(byte command, string payload)
        {
            try
            {
                LogPdfClassUiState("HandleCommand cmd=" + command);

                switch ((PdfClassCommand)command)
                {
                    case PdfClassCommand.Open:
                        await OpenPdfClassTabAsync(payload);
                        break;

                    case PdfClassCommand.Close:
                        // CLOSE needs only the sessionId field of the payload.
                        ClosePdfClassTab(GetJsonString(payload, "sessionId"));
                        break;

                    default:
                        // A session id that was merged into the current lesson session is mapped
                        // to that session before the command is applied or queued.
                        payload = NormalizePdfClassAliasSession(payload);
                        if (_pdfClassWebView == null || !_pdfClassReady)
                        {
                            QueuePdfClassCommand(command, payload);
                            break;
                        }
                        await ApplyPdfClassCommandAsync(command, payload);
                        break;
                }
            }
            catch (Exception ex)
            {
                PdfClassDebugLog.Write("PDF Class operation failed.", ex);
            }
        }

        /// <summary>
        /// Holds commands until the viewer is ready. Focus and Heartbeat keep only their newest
        /// instance, while all other commands are kept in order. Example: with [Focus a, X] queued,
        /// adding Focus b gives [X, Focus b].
        /// </summary>
        private void QueuePdfClassCommand(byte command, string payload)
        {
            // Keep only the latest terminal/navigation command.
            if (command == (byte)PdfClassCommand.Focus ||
                command == (byte)PdfClassCommand.Heartbeat)
            {
                var retained = _pdfClassPending
                    .Where(x => x.Command != command)
                    .ToList();

                _pdfClassPending.Clear();
                foreach (var item in retained)
                    _pdfClassPending.Enqueue(item);
            }

            _pdfClassPending.Enqueue((command, payload));
        }
        private int PdfClassScaleLogical(int logical)
        {
            // Converts a size in 96-DPI units to device pixels, never below 1. Example: 38 at
            // DeviceDpi 144 gives round(57.0) = 57; at 96 it stays 38. If reading DeviceDpi
            // throws, the unscaled value is returned.
            try { return Math.Max(1, (int)Math.Round(logical * DeviceDpi / 96.0)); }
            catch { return logical; }
        }
        private void EnsurePdfClassTabHostEvents()
        {
            // The flag is set only once the handlers are actually attached. If tabControl is null,
            // the flag stays false and a later call can hook them.
            if (_pdfClassTabHostEventsHooked || tabControl == null) return;
            _pdfClassTabHostEventsHooked = true;
            tabControl.ControlAdded += PdfClassTabHost_ContentChanged;
            tabControl.ControlRemoved += PdfClassTabHost_ContentChanged;
        }
        private void PdfClassTabHost_ContentChanged(object? sender, ControlEventArgs e)
        {
            if (_pdfClassTab == null) return;
            // Chrome sync is posted so it runs after the current add or remove finishes, and only
            // while a lesson tab exists. BeginInvoke failures are ignored.
            try { BeginInvoke(new Action(SyncPdfClassBrowserChrome)); }
            catch { }
        }
        /// <summary>
        /// Saves tabControl1's appearance, size mode and item size, and panel5's minimum size and
        /// back color, once. Restores therefore return to the values seen at the first sync. If
        /// reading throws, the flag stays false and the next call tries again.
        /// </summary>
        private void CapturePdfClassChromeStateIfNeeded()
        {
            if (_pdfClassChromeStateCaptured) return;
            try
            {
                _pdfClassOldOuterTabAppearance = tabControl1.Appearance;
                _pdfClassOldOuterTabSizeMode = tabControl1.SizeMode;
                _pdfClassOldOuterTabItemSize = tabControl1.ItemSize;
                _pdfClassOldPointBarMinimumSize = panel5.MinimumSize;
                _pdfClassOldPointBarBackColor = panel5.BackColor;
                _pdfClassChromeStateCaptured = true;
            }
            catch { }
        }
        private void SyncPdfClassBrowserChrome()
        {
            try
            {
                // Acts only while the lesson tab is still a page of a live tabControl.
                bool pdfTabActive = _pdfClassTab != null && tabControl != null && !tabControl.IsDisposed && tabControl.TabPages.Contains(_pdfClassTab);
                if (!pdfTabActive) return;

                // Embedded/Fusion PDF must not
                // compress the existing browser tab strip, address bar, favorites bar,
                // point bar, or menu bar.  Those visual elements are part of the normal
                // browser frame and only the engine child process should hide them.
                EnsurePdfClassTabHostEvents();
                // The capture must run before the restore: the restore writes the captured values
                // back, and it skips that step if nothing was captured.
                CapturePdfClassChromeStateIfNeeded();
                RestorePdfClassBrowserChromeOnly();
                PdfClassDebugLog.Write("[PDF_CLASS_CHROME] FULL keep-standard-browser-chrome count=" + CountPdfClassRealContentTabs());

                // Layout is forced from the inner containers out to the form, so outer layouts see
                // the inner panels' updated sizes.
                tableLayoutPanel3?.PerformLayout();
                panelweb?.PerformLayout();
                panel1?.PerformLayout();
                PerformLayout();
            }
            catch (Exception ex)
            {
                PdfClassDebugLog.Write("PDF Class chrome sync failed.", ex);
            }
        }
        private void RestorePdfClassBrowserChromeOnly()
        {
            try
            {
                // The captured values are written back only if the capture succeeded; the
                // toolstrip and panel5 are made visible either way, and the compact-chrome flag is
                // cleared.
                if (_pdfClassChromeStateCaptured)
                {
                    tabControl1.Appearance = _pdfClassOldOuterTabAppearance;
                    tabControl1.SizeMode = _pdfClassOldOuterTabSizeMode;
                    tabControl1.ItemSize = _pdfClassOldOuterTabItemSize;
                    panel5.MinimumSize = _pdfClassOldPointBarMinimumSize;
                    panel5.BackColor = _pdfClassOldPointBarBackColor;
                }
                if (paneltoolstrip != null) paneltoolstrip.Visible = true;
                panel5.Visible = true;
                _pdfClassCompactChromeApplied = false;
            }
            catch { }
        }
        /// <summary>
        /// Creates a horizontal strip for resource tab labels that scrolls instead of wrapping. Its
        /// height and padding are scaled from logical pixels, so 38 becomes 57 at 144 DPI.
        /// </summary>
        private FlowLayoutPanel CreatePdfClassResourceTabBar()

        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = PdfClassScaleLogical(38),
                AutoScroll = true,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(PdfClassScaleLogical(6), PdfClassScaleLogical(4), PdfClassScaleLogical(6), PdfClassScaleLogical(3)),
                Margin = Padding.Empty,
                BackColor = Color.FromArgb(245, 246, 250)
            };
        }
        private TableLayoutPanel CreatePdfClassLessonLayout(FlowLayoutPanel resourceTabBar, Panel viewerHost)

        {
            int tabHeight = PdfClassScaleLogical(38);
            // Both children are switched to Fill so they take the size of their grid cells; this
            // replaces the Dock.Top set by CreatePdfClassResourceTabBar.
            resourceTabBar.Dock = DockStyle.Fill;
            resourceTabBar.Margin = Padding.Empty;
            viewerHost.Dock = DockStyle.Fill;
            viewerHost.Margin = Padding.Empty;
            viewerHost.Padding = Padding.Empty;
            viewerHost.BackColor = Color.White;

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                RowCount = 2,
                ColumnCount = 1,
                BackColor = Color.White
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The first row is fixed at the same scaled height as the tab bar; the second row
            // takes all remaining height for the viewer.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, tabHeight));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            layout.Controls.Add(resourceTabBar, 0, 0);
            layout.Controls.Add(viewerHost, 0, 1);
            PdfClassDebugLog.Write("PDF_RESOURCE_LAYOUT_CREATED tabHeight=" + tabHeight + ", rows=2");
            return layout;
        }
        private static string CompactPdfClassResourceTitle(string resourceType, string title)

        {
            string type = (resourceType ?? string.Empty).Trim();
            string raw = (title ?? string.Empty).Trim();
            string combined;

            // Web tabs are deliberately short so a row can contain many pages before
            // horizontal scrolling. A full URL simply wastes width; the host name already
            // identifies the page for the teacher/student. Examples: https://www.naver.com -> naver.com,
            // https://m.youtube.com/watch?v=... -> m.youtube.com.
            if (type.Equals("ActivityBoard", StringComparison.OrdinalIgnoreCase) ||
                type.Equals("Board", StringComparison.OrdinalIgnoreCase))
            {
                combined = "활동보드";
            }
            else if (type.Equals("WebUrl", StringComparison.OrdinalIgnoreCase))
            {
                string shortName = raw;
                try
                {
                    string normalizedUrl = raw;
                    if (!normalizedUrl.Contains("://", StringComparison.Ordinal))
                        normalizedUrl = "https://" + normalizedUrl;
                    if (Uri.TryCreate(normalizedUrl, UriKind.Absolute, out Uri? uri) &&
                        !string.IsNullOrWhiteSpace(uri.Host))
                    {
                        shortName = uri.Host;
                    }
                }
                catch { }

                // Keep the host (including m., blog., etc.) visible; only a leading www. is dropped.
                if (shortName.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                    shortName = shortName.Substring(4);
                combined = shortName;
            }
            else
            {
                // A blank title falls back to the type text, so the label is never just a bare
                // prefix.
                if (string.IsNullOrWhiteSpace(raw)) raw = type;
                if (string.IsNullOrWhiteSpace(type))
                {
                    combined = raw;
                }
                else
                {
                    string prefix = type;
                    // Known types map to a fixed prefix; any other type keeps its own text as the
                    // prefix.
                    if (type.Equals("Pdf", StringComparison.OrdinalIgnoreCase)) prefix = "PDF";
                    else if (type.Equals("Image", StringComparison.OrdinalIgnoreCase)) prefix = "이미지";
                    else if (type.Equals("Video", StringComparison.OrdinalIgnoreCase)) prefix = "영상";
                    else if (type.Equals("Ppt", StringComparison.OrdinalIgnoreCase) ||
                             type.Equals("PowerPoint", StringComparison.OrdinalIgnoreCase)) prefix = "PPT";
                    else if (type.Equals("AiQuestion", StringComparison.OrdinalIgnoreCase)) prefix = "문제";

                    combined = prefix + " " + raw;
                }
            }

            combined = (combined ?? string.Empty).Trim();
            // Anything longer than 10 characters is cut to 9 plus an ellipsis, 10 in all. Example:
            // "PDF Algebra Unit" (16 characters) becomes "PDF Algeb…".
            if (combined.Length > 10)
                combined = combined.Substring(0, 9) + "…";
            return combined;
        }
        private static bool IsPdfClassWebResourceType(string resourceType)
        {
            // Comparison is on the trimmed value and ignores case, so " weburl " also counts as a
            // web resource.
            return string.Equals(
                (resourceType ?? string.Empty).Trim(),
                "WebUrl",
                StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPdfClassPowerPointResourceType(string resourceType)
        {
            // Matches "PowerPoint" or "PPT" after trimming, ignoring case, so "Ppt" matches too.
            string value = (resourceType ?? string.Empty).Trim();
            return string.Equals(value, "PowerPoint", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "PPT", StringComparison.OrdinalIgnoreCase);
        }

        // Wrap the unchanged single-sheet Fusion viewer so a converted PowerPoint
        // presents one slide/canvas per activation while retaining all ordinary,
        // existing navigation for every other embedded resource. The original
        // PDFium navigation functions are preserved and delegated to in order.
        private async Task EnsurePdfClassPowerPointSinglePageModeAsync(
            PdfClassResourceViewerState? state,
            string reason)
        {
            // Only PowerPoint resources whose WebView already has a CoreWebView2 get the wrapper.
            if (state == null || !IsPdfClassPowerPointResourceType(state.ResourceType)) return;
            if (state.WebView?.CoreWebView2 == null) return;
            try
            {
                // The script is guarded by a window flag, so running it again returns
                // 'ppt-single-already'. The replacement forces the page to at least 1 (non-numeric
                // becomes 1) and fixes the second, third and fifth arguments to 0, 1 and 0. It
                // then enters presentation mode for that page if such a function exists. If
                // pdfClassSetView is missing, the flag stays unset and a later call can try again.
                const string wrapper = @"
(function(){
  try {
    if (window.__aiClassPptSinglePageWrapped === true) return 'ppt-single-already';
    if (typeof window.pdfClassSetView !== 'function') return 'ppt-single-setview-missing';
    var original = window.pdfClassSetView;
    window.__aiClassPptOriginalSetView = original;
    window.pdfClassSetView = function(p,s,z,f,vr,restoreViewportFit){
      var page = Math.max(1, Number(p)||1);
      var result = original.call(window, page, 0, 1, f, 0, restoreViewportFit);
      try {
        if (typeof window.pdfClassGoPresentationPage === 'function') {
          window.pdfClassGoPresentationPage(page);
        } else if (typeof window.pdfClassEnterPresentationMode === 'function') {
          window.pdfClassEnterPresentationMode(page);
        }
      } catch (_) {}
      return result;
    };
    window.__aiClassPptSinglePageWrapped = true;
    return 'ppt-single-wrapped';
  } catch (e) {
    return 'ppt-single-error:' + String(e && e.message || e);
  }
})();";
                // ExecuteScriptAsync returns the script's value encoded as JSON, so the logged
                // status string keeps its quotes.
                string result = await state.WebView.ExecuteScriptAsync(wrapper);
                PdfClassDebugLog.Write("PDF_PPT_SINGLE_PAGE_READY resource=" + state.ResourceId +
                    ", reason=" + reason + ", result=" + result);
            }
            catch (Exception ex)
            {
                PdfClassDebugLog.Write("PDF_PPT_SINGLE_PAGE_FAILED resource=" + state.ResourceId +
                    ", reason=" + reason + ", error=" + ex.Message);
            }
        }

        /// <summary>
        /// For WebUrl resources, the first non-blank value of fusionWebUrl, webUrl or url is
        /// returned, trimmed. In every other case, including all three being blank, the trimmed
        /// pdfUrl is returned. resourceType is always assigned.
        /// </summary>
        private static string ResolvePdfClassContentUrl(
            string payload,
            string pdfUrl,
            out string resourceType)

        {
            resourceType = GetJsonString(payload, "fusionActiveResourceType");
            if (IsPdfClassWebResourceType(resourceType))

            {
                string webUrl = GetJsonString(payload, "fusionWebUrl");
                if (string.IsNullOrWhiteSpace(webUrl))
                    webUrl = GetJsonString(payload, "webUrl");
                if (string.IsNullOrWhiteSpace(webUrl))
                    webUrl = GetJsonString(payload, "url");
                if (!string.IsNullOrWhiteSpace(webUrl))
                    return webUrl.Trim();
            }
            return (pdfUrl ?? string.Empty).Trim();
        }

        /// <summary>
        /// Rewrites a JSON object so that sessionId appears once, as the last property, with the
        /// new value; other properties are copied in their original order. If either input is
        /// blank, or parsing or enumeration fails (for example when the root is not an object), the
        /// original payload is returned.
        /// </summary>
        private static string WithPdfClassSessionId(string payload, string sessionId)
        {
            if (string.IsNullOrWhiteSpace(payload) || string.IsNullOrWhiteSpace(sessionId)) return payload;
            try
            {
                using var document = JsonDocument.Parse(payload);
                using var stream = new MemoryStream();
                using (var writer = new Utf8JsonWriter(stream))
                {
                    writer.WriteStartObject();
                    foreach (JsonProperty property in document.RootElement.EnumerateObject())
                        if (!string.Equals(property.Name, "sessionId", StringComparison.Ordinal))
                            property.WriteTo(writer);
                    writer.WriteString("sessionId", sessionId);
                    writer.WriteEndObject();
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
            catch { return payload; }
        }
        /// <summary>
        /// When the lesson tab is open for the same plan id but a different session arrives, the
        /// new id is recorded as an alias of the current one and the payload is rewritten to use
        /// it. Example: the tab holds session A of plan P and session B of plan P arrives, so B
        /// maps to A and sessionId becomes A. With no plan recorded yet, the incoming plan is
        /// adopted only when no tab exists or the session matches.
        /// </summary>
        private string NormalizePdfClassSessionForSamePlan(string payload, ref string sessionId)
        {
            string planId = GetJsonString(payload, "fusionPlanId");
            if (string.IsNullOrWhiteSpace(planId))
                planId = GetJsonString(payload, "planId");

            if (_pdfClassTab != null &&
                !string.IsNullOrWhiteSpace(_pdfClassSessionId) &&
                !string.IsNullOrWhiteSpace(_pdfClassFusionPlanId) &&
                !string.IsNullOrWhiteSpace(planId) &&
                string.Equals(_pdfClassFusionPlanId, planId, StringComparison.Ordinal) &&
                !string.Equals(_pdfClassSessionId, sessionId, StringComparison.Ordinal))
            {
                string original = sessionId;
                _pdfClassSessionAliases[original] = _pdfClassSessionId;
                sessionId = _pdfClassSessionId;
                payload = WithPdfClassSessionId(payload, sessionId);
                PdfClassDebugLog.Write(
                    "PDF_SESSION_NORMALIZED_SAME_PLAN plan=" + planId +
                    ", originalSession=" + original + ", normalizedSession=" + sessionId +
                    ", resource=" + GetJsonString(payload, "fusionActiveResourceId"));
            }
            else if (!string.IsNullOrWhiteSpace(planId) && string.IsNullOrWhiteSpace(_pdfClassFusionPlanId))
            {
                if (_pdfClassTab == null || string.Equals(_pdfClassSessionId, sessionId, StringComparison.Ordinal))
                    _pdfClassFusionPlanId = planId;
            }
            return payload;
        }
        /// <summary>
        /// Applies an alias recorded by NormalizePdfClassSessionForSamePlan. The payload is
        /// returned unchanged when it has no session id, has no alias, or the alias is blank or the
        /// same id.
        /// </summary>
        private string NormalizePdfClassAliasSession(string payload)
        {
            string sessionId = GetJsonString(payload, "sessionId");
            if (string.IsNullOrWhiteSpace(sessionId)) return payload;
            string replacement;
            if (!_pdfClassSessionAliases.TryGetValue(sessionId, out replacement) ||
                string.IsNullOrWhiteSpace(replacement) ||
                string.Equals(sessionId, replacement, StringComparison.Ordinal))
            {
                return payload;
            }
            PdfClassDebugLog.Write(
                "PDF_SESSION_ALIAS_NORMALIZED originalSession=" + sessionId +
                ", normalizedSession=" + replacement);
            return WithPdfClassSessionId(payload, replacement);
        }
        /// <summary>
        /// Returns an empty string when the payload names no active resource, and "open" when the
        /// lesson tab is not showing this session. Otherwise it returns "switch" if the resource
        /// already has a tab label, or "add" if it does not.
        /// </summary>
        private string ResolvePdfClassResourceAction(string payload, string sessionId)

        {
            string resourceId = GetJsonString(payload, "fusionActiveResourceId");
            if (string.IsNullOrWhiteSpace(resourceId))
                return string.Empty;

            bool sameSessionAlreadyOpen =
                _pdfClassTab != null &&
                tabControl != null &&
                !tabControl.IsDisposed &&
                tabControl.TabPages.Contains(_pdfClassTab) &&
                string.Equals(_pdfClassSessionId, sessionId, StringComparison.Ordinal);

            if (!sameSessionAlreadyOpen)
                return "open";

            return _pdfClassResourceTabLabels.ContainsKey(resourceId) ? "switch" : "add";
        }

        /// <summary>
        /// Uses the same rewrite as WithPdfClassSessionId, for fusionResourceAction: it appears
        /// once, last, and the input is returned unchanged on blank input or parse failure.
        /// </summary>
        private static string WithPdfClassResourceAction(string payload, string action)
        {
            if (string.IsNullOrWhiteSpace(payload) || string.IsNullOrWhiteSpace(action))
                return payload;
            try
            {
                using var document = JsonDocument.Parse(payload);
                using var stream = new MemoryStream();
                using (var writer = new Utf8JsonWriter(stream))
                {
                    writer.WriteStartObject();
                    foreach (JsonProperty property in document.RootElement.EnumerateObject())
                        if (!string.Equals(property.Name, "fusionResourceAction", StringComparison.Ordinal))
                            property.WriteTo(writer);
                    writer.WriteString("fusionResourceAction", action);
                    writer.WriteEndObject();
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
            catch { return payload; }
        }

        /// <summary>
        /// The student's own selection wins only when student navigation is allowed and a selection
        /// exists; otherwise the teacher's active resource is shown.
        /// </summary>
        private string GetPdfClassDisplayedActiveResourceId()
        {
            if (_pdfClassStudentNavigationAllowed && !string.IsNullOrWhiteSpace(_pdfClassStudentSelectedResourceId))
                return _pdfClassStudentSelectedResourceId;
            return _pdfClassTeacherActiveResourceId;
        }

        /// <summary>
        /// Highlights only the label whose key equals the displayed resource id and skips null or
        /// disposed labels. The hand cursor appears only when students may navigate, and when no id
        /// is displayed, no label is highlighted.
        /// </summary>
        private void RefreshPdfClassResourceTabVisuals()
        {
            string activeId = GetPdfClassDisplayedActiveResourceId();
            foreach (KeyValuePair<string, Label> item in _pdfClassResourceTabLabels)
            {
                Label label = item.Value;
                if (label == null || label.IsDisposed) continue;
                bool isActive = string.Equals(item.Key, activeId, StringComparison.Ordinal);
                label.BackColor = isActive ? Color.FromArgb(45, 103, 230) : Color.White;
                label.ForeColor = isActive ? Color.White : Color.FromArgb(55, 55, 55);
                label.Cursor = _pdfClassStudentNavigationAllowed ? Cursors.Hand : Cursors.Default;
            }
        }
    }
}
