/*
 * Runs the PDF class session inside the main form: it shows the session tab, relays events from
 * the session page over a pipe, keeps a record of the open session in a file under the user
 * profile, and tears the session down. A 100 ms timer pulls queued teacher events out of the page
 * script and writes each one to the pipe as a base64 "EVENT|" line. Every 10 seconds the same
 * timer also sends a viewerHealth message. Registering a session rewrites t.bin and adds the
 * record to openedUrls; closing and stale cleanup strip the prefixed lines again. ClosePdfClassTab
 * disposes the session's WebViews and tabs, clears the shared _pdfClass* fields through
 * ResetPdfClassState, and may hide the window later if no content tab remains. The startup helpers
 * check in-memory flags, a registry value and the store file to decide whether a session is
 * expected.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace renraNor
{
    public partial class Form1 : Form
    {
        public static bool webys = false;
        private static string searchUrlPrefix = "https://search.naver.com/search.naver?query=";
        private static bool isWebSetupStarted = false;
        private static bool isSetupRegistryCheckTimerRunning = false;
        private static bool SearchBoxOpened = false;
        private static bool preSearchLockRegistry = false;
        private static bool forceDisabledHomeworkMode = false;
        public static int frm_a1_count = 0;
        public static string file_args = "";
        private static bool isReady = false;
        private static bool shutdown = false;
        private static bool shutdownCancel = false;
        private static bool searchBoxRunner = false;
        private static bool searchHideByTimer = false;
        private static string searchBoxUrl = "";
        private static string ext = ".lanroto";
        private static string fileTypeDesc = "콘텐츠(lanroto) 파일";
        /// <summary>
        /// Built from ext during static initialisation, so it holds "renraNor.lanroto.v1";
        /// assigning ext later does not change it.
        /// </summary>
        private static string extType = "renraNor" + ext + ".v1";
        private static string assocExeFileName = "renraNor.exe";
        private static DateTime lastModifiedTime = DateTime.MinValue;
        /// <summary>
        /// RegisterPdfClassTabRecord adds the full tab record here, and UnregisterPdfClassTabRecord
        /// removes every prefixed entry, so this set follows the prefixed lines written to t.bin.
        /// </summary>
        private static HashSet<string> openedUrls = new HashSet<string>();
        private static bool firstReload = true;
        private static readonly string SAFE_ORIGIN = "https://local.app";
        private static readonly object _zipLock = new object();
        private static bool kahootLoginPending = false;

        /// <summary>
        /// Does nothing once the form is disposing. Otherwise it selects the outer page, makes sure
        /// the PDF class tab exists, selects that tab in the inner control, then forces layout and
        /// a synchronous repaint.
        /// </summary>
        private void ShowPdfClassTab()
        {
            if (IsDisposed || Disposing)
                return;

            btnSam.Visible = false;
            lblsam.Visible = false;

            if (tabControl1.TabPages.Contains(tabPage2))
                tabControl1.SelectedTab = tabPage2;

            // _pdfClassTab is checked only after this call, so the selection below uses whatever
            // tab this call leaves in place.
            EnsurePdfClassTabVisual();

            if (_pdfClassTab != null && tabControl.TabPages.Contains(_pdfClassTab))
                tabControl.SelectedTab = _pdfClassTab;

            // panelweb has no null check, so it must exist by the time this method runs.
            // Invalidate(true) followed by Update repaints the children now rather than on a later
            // idle paint.
            panel1?.PerformLayout();
            panelweb.PerformLayout();
            paneltabcontrol?.PerformLayout();
            tabControl?.PerformLayout();

            Invalidate(true);
            Update();
        }

        public class MyTabControl : TabControl
        {
            public MyTabControl()
            {
                // Painting goes to an off-screen buffer, and the separate background-erase step is
                // skipped, which reduces flicker while tabs switch. UpdateStyles applies the new
                // styles to a handle that already exists.
                SetStyle(ControlStyles.OptimizedDoubleBuffer |
                         ControlStyles.AllPaintingInWmPaint, true);

                UpdateStyles();
            }
        }

        public class DoubleBufferedPanel : Panel
        {
            public DoubleBufferedPanel()
            {
                // DoubleBuffer takes effect only together with UserPaint and AllPaintingInWmPaint,
                // so all three are set together.
                SetStyle(ControlStyles.UserPaint |
                         ControlStyles.DoubleBuffer |
                         ControlStyles.AllPaintingInWmPaint, true);

                UpdateStyles();
            }
        }
        // Tab별 WebView2 프로세스 PID 관리
        public static class WebViewProcessTracker
        {
            // 탭 이름 → 해당 WebView2 프로세스 PID 목록
            private static readonly Dictionary<string, List<uint>> tabProcessMap = new Dictionary<string, List<uint>>();

            // PID 추가
            public static void Add(string tabName, IEnumerable<uint> pids)
            {
                // Creates the list the first time a tab name is seen, so the loop below can index
                // the dictionary directly.
                if (!tabProcessMap.ContainsKey(tabName))
                    tabProcessMap[tabName] = new List<uint>();

                foreach (var pid in pids)
                {
                    // Duplicate PIDs are skipped, so adding the same PID twice leaves a single
                    // entry.
                    if (!tabProcessMap[tabName].Contains(pid))
                        tabProcessMap[tabName].Add(pid);
                }
            }

            // PID 목록 가져오기
            public static IEnumerable<uint> GetPids(string tabName)
            {
                // Returns the stored list itself rather than a copy, so later calls to Add show up
                // in it. An unknown tab name gives an empty sequence, not null.
                if (tabProcessMap.TryGetValue(tabName, out var pids))
                    return pids;
                return Enumerable.Empty<uint>();
            }

            // 탭 닫을 때 PID 정리
            public static void Remove(string tabName)
            {
                // Removing a tab name that is not present does nothing.
                if (tabProcessMap.ContainsKey(tabName))
                    tabProcessMap.Remove(tabName);
            }

            // 전체 PID 반환 (디버그용)
            public static Dictionary<string, List<uint>> GetAll()
            {
                // Copies the dictionary only. The List values are the same instances that the
                // tracker keeps changing.
                return new Dictionary<string, List<uint>>(tabProcessMap);
            }

            // 정리
            public static void Clear()
            {
                tabProcessMap.Clear();
            }
        }
        /// <summary>
        /// Holds one resource viewer. ResourceId and WebView are set once at creation, while Url,
        /// ResourceType, Ready and NavigationId change as the viewer loads. ResetPdfClassState
        /// disposes the WebView of every entry.
        /// </summary>
        private sealed class PdfClassResourceViewerState
        {
            public string ResourceId { get; init; } = string.Empty;
            /// <summary>
            /// null! only silences the nullable warning, so a creator must always supply a real
            /// control.
            /// </summary>
            public WebView2 WebView { get; init; } = null!;
            public string Url { get; set; } = string.Empty;
            public string ResourceType { get; set; } = string.Empty;
            public bool Ready { get; set; }
            /// <summary>
            /// ulong matches the type that CoreWebView2 uses for navigation ids.
            /// </summary>
            public ulong NavigationId { get; set; }
        }

        /// <summary>
        /// Answers a clipboard request from the page and echoes requestId so the page can match the
        /// reply. It prefers an image, then text, and otherwise reports "empty". Every reply has
        /// type activityBoardClipboardResponse.
        /// </summary>
        private void SendActivityBoardClipboardResponse(CoreWebView2 core, string requestId)
        {
            // With no core there is no channel to reply on, so the page receives no answer.
            if (core == null)
                return;

            try
            {
                if (System.Windows.Forms.Clipboard.ContainsImage())
                {
                    using Image? image = System.Windows.Forms.Clipboard.GetImage();
                    if (image != null)
                    {
                        using var stream = new MemoryStream();
                        // The image is always re-encoded as PNG whatever its source format was,
                        // and the size check is applied to the encoded bytes.
                        image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        byte[] bytes = stream.ToArray();
                        // The limit is 12,582,912 PNG bytes. Base64 grows data by 4/3, so the
                        // largest data URL carries about 16,777,216 characters of payload.
                        if (bytes.Length > 12 * 1024 * 1024)
                        {
                            core.PostWebMessageAsJson(JsonSerializer.Serialize(new
                            {
                                type = "activityBoardClipboardResponse",
                                requestId,
                                status = "error",
                                message = "클립보드 이미지가 너무 큽니다. (최대 12MB)"
                            }));
                            PdfClassDebugLog.Write("ACTIVITY_BOARD_CLIPBOARD image-too-large bytes=" + bytes.Length, null);
                            return;
                        }
                        // The image travels as a data URL, so the page receives it ready to use as
                        // an image source without a further request.
                        core.PostWebMessageAsJson(JsonSerializer.Serialize(new
                        {
                            type = "activityBoardClipboardResponse",
                            requestId,
                            status = "image",
                            fileName = "clipboard-image.png",
                            mime = "image/png",
                            dataUrl = "data:image/png;base64," + Convert.ToBase64String(bytes)
                        }));
                        PdfClassDebugLog.Write("ACTIVITY_BOARD_CLIPBOARD image bytes=" + bytes.Length, null);
                        return;
                    }
                }
                if (System.Windows.Forms.Clipboard.ContainsText(System.Windows.Forms.TextDataFormat.UnicodeText) ||
                    System.Windows.Forms.Clipboard.ContainsText())
                {
                    // Asking for Unicode text can return an empty string when the clipboard only
                    // holds another text format, so the default GetText is tried as a fallback.
                    string text = System.Windows.Forms.Clipboard.GetText(System.Windows.Forms.TextDataFormat.UnicodeText);
                    if (string.IsNullOrEmpty(text))
                        text = System.Windows.Forms.Clipboard.GetText();
                    core.PostWebMessageAsJson(JsonSerializer.Serialize(new
                    {
                        type = "activityBoardClipboardResponse",
                        requestId,
                        status = "text",
                        text
                    }));
                    // Only the character count is logged, never the clipboard content.
                    PdfClassDebugLog.Write("ACTIVITY_BOARD_CLIPBOARD text chars=" + text.Length, null);
                    return;
                }
                // This branch is also reached when ContainsImage was true but GetImage returned
                // null and the clipboard holds no text.
                core.PostWebMessageAsJson(JsonSerializer.Serialize(new
                {
                    type = "activityBoardClipboardResponse",
                    requestId,
                    status = "empty"
                }));
                PdfClassDebugLog.Write("ACTIVITY_BOARD_CLIPBOARD empty", null);
            }
            catch (Exception ex)
            {
                // Posting can be the call that failed, so it is wrapped again; swallowing that
                // second failure keeps the log line below running. Clipboard calls can throw while
                // another process holds the clipboard open.
                try
                {
                    core.PostWebMessageAsJson(JsonSerializer.Serialize(new
                    {
                        type = "activityBoardClipboardResponse",
                        requestId,
                        status = "error",
                        message = "클립보드를 읽지 못했습니다."
                    }));
                }
                catch { }
                PdfClassDebugLog.Write("ACTIVITY_BOARD_CLIPBOARD error=" + ex.GetType().Name + ":" + ex.Message, null);
            }
        }
        private void StartPdfClassEventTimer()
        {
            // ??= keeps an existing timer. Removing the handler before adding it leaves exactly
            // one subscription, however often this method is called, because removing a handler
            // that is not attached does nothing.
            _pdfClassEventTimer ??= new Timer { Interval = 100 };
            _pdfClassEventTimer.Tick -= PdfClassEventTimer_Tick;
            _pdfClassEventTimer.Tick += PdfClassEventTimer_Tick;
            _pdfClassEventTimer.Start();
        }
        /// <summary>
        /// Runs on the UI thread because this is a Windows Forms timer. Until the WebView core
        /// exists and the session is ready, nothing is sent, including health messages.
        /// </summary>
        private async void PdfClassEventTimer_Tick(object? sender, EventArgs e)
        {
            if (_pdfClassWebView?.CoreWebView2 == null || !_pdfClassReady)
                return;
            // The health check comes before the drain gate, so health messages still go out while
            // an earlier drain is waiting for its script result.
            if (DateTime.UtcNow - _pdfClassLastHealthUtc >= TimeSpan.FromSeconds(10))
            {
                _pdfClassLastHealthUtc = DateTime.UtcNow;
                SendPdfClassStudentEvent(JsonSerializer.Serialize(new
                {
                    type = "viewerHealth",
                    kind = "viewerHealth",
                    sessionId = _pdfClassSessionId,
                    ready = _pdfClassReady,
                    pid = System.Diagnostics.Process.GetCurrentProcess().Id,
                    timestampUtc = DateTime.UtcNow.ToString("O")
                }));
                PdfClassDebugLog.Write("Viewer health emitted. session=" + _pdfClassSessionId + ", ready=" + _pdfClassReady);
            }
            // Awaiting ExecuteScriptAsync yields, so the timer can tick again before the script
            // returns. The 0/1 flag makes any overlapping tick skip instead of draining the same
            // queue twice.
            if (Interlocked.Exchange(ref _pdfClassEventDrainRunning, 1) != 0)
                return;
            try
            {
                // ExecuteScriptAsync returns the script result encoded as JSON. Because the script
                // returns a string, the result is a quoted JSON string, which Deserialize<string>
                // unwraps before it is parsed. For example, "[{\"a\":1}]" unwraps to [{"a":1}]. If
                // the page has no drain function, the result is "[]" and nothing is sent.
                string json = await _pdfClassWebView.ExecuteScriptAsync("JSON.stringify(window.pdfClassDrainTeacherEvents ? window.pdfClassDrainTeacherEvents() : [])");
                string? events = JsonSerializer.Deserialize<string>(json);
                if (string.IsNullOrWhiteSpace(events))
                    return;
                using var document = JsonDocument.Parse(events);
                // A root that is not an array is dropped without sending anything.
                if (document.RootElement.ValueKind != JsonValueKind.Array)
                    return;
                // Each element is forwarded as its raw JSON text, in the order the page queued it.
                foreach (var item in document.RootElement.EnumerateArray())
                    SendPdfClassStudentEvent(item.GetRawText());
            }
            catch { }
            finally
            {
                // Runs on every path, including the early returns and swallowed failures, so the
                // next tick can drain again.
                Interlocked.Exchange(ref _pdfClassEventDrainRunning, 0);
            }
        }
        private void PdfClassDiagnostic_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // Includes the current stack trace, so the log shows the call path that led to the
            // close request.
            PdfClassDebugLog.Write("FormClosing. reason=" + e.CloseReason + ", cancel=" + e.Cancel + ", pdfSession=" + _pdfClassSessionId + ", ready=" + _pdfClassReady + ", stack=" + Environment.StackTrace);
        }
        private void PdfClassDiagnostic_FormClosed(object? sender, FormClosedEventArgs e)
        {
            PdfClassDebugLog.Write("FormClosed. reason=" + e.CloseReason + ", pdfSession=" + _pdfClassSessionId + ", ready=" + _pdfClassReady);
        }
        /// <summary>
        /// Sends one line per event over the pipe. The JSON is base64-encoded, so newlines or '|'
        /// characters inside it cannot break the line framing. For example, {"a":1} is sent as
        /// EVENT|eyJhIjoxfQ==.
        /// </summary>
        private void SendPdfClassStudentEvent(string json)
        {
            try
            {
                // Reading the field once means the null check, the lock and the write all use the
                // same writer, even if the field is replaced in between. The lock keeps lines from
                // the timer and from other callers from interleaving.
                var writer = _pdfClassWriter;
                // Events sent while the pipe is missing or disconnected are dropped, not queued.
                if (writer == null || _pdfClassPipe == null || !_pdfClassPipe.IsConnected)
                    return;
                string line = "EVENT|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
                lock (writer)
                    writer.WriteLine(line);
            }
            catch (Exception ex)
            {
                PdfClassDebugLog.Write("PDF Class operation failed.", ex);
            }
        }
        private string GetPdfClassTabStorePath()
        {
            // Resolves to <UserProfile>\cloudplatform\t.bin. HasPersistedPdfClassContext builds
            // the same path inline, so the two must stay in step.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "cloudplatform", "t.bin");
        }
        private static string BuildPdfClassTabRecord(string sessionId, string pdfUrl)
        {
            // Null inputs become empty strings and both parts are trimmed. For example, (" s1 ", "
            // u ") gives the prefix followed by "s1|u".
            return PdfClassTabRecordPrefix + (sessionId ?? string.Empty).Trim() + "|" + (pdfUrl ?? string.Empty).Trim();
        }
        /// <summary>
        /// Rewrites the store so that it holds at most one prefixed record, the new one. Other
        /// lines keep their order, but they are trimmed and blank lines are dropped.
        /// </summary>
        private void RegisterPdfClassTabRecord(string sessionId, string pdfUrl)
        {
            try
            {
                string path = GetPdfClassTabStorePath();
                // CreateDirectory does nothing when the folder already exists, so it is safe to
                // call on every registration.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                string record = BuildPdfClassTabRecord(sessionId, pdfUrl);
                var existing = File.Exists(path)
                    ? File.ReadAllLines(path).Select(x => x.Trim()).Where(x => x.Length > 0).ToList()
                    : new List<string>();
                // Prefix matching is case-insensitive here, unlike IsPdfClassTab, which compares
                // ordinally.
                existing.RemoveAll(x => x.StartsWith(PdfClassTabRecordPrefix, StringComparison.OrdinalIgnoreCase));
                existing.Add(record);
                File.WriteAllLines(path, existing);
                openedUrls.Add(record);
            }
            catch (Exception ex)
            {
                PdfClassDebugLog.Write("PDF Class operation failed.", ex);
            }
        }

        /// <summary>
        /// Removes every prefixed line from the file and from openedUrls; the tab argument does not
        /// narrow which lines go. The file is rewritten even when nothing matched, which also trims
        /// lines and drops blank ones.
        /// </summary>
        private void UnregisterPdfClassTabRecord(TabPage tab)
        {
            try
            {
                string path = GetPdfClassTabStorePath();
                if (!File.Exists(path))
                    return;
                var existing = File.ReadAllLines(path).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                var remaining = existing.Where(x => !x.StartsWith(PdfClassTabRecordPrefix, StringComparison.OrdinalIgnoreCase)).ToList();
                File.WriteAllLines(path, remaining);
                openedUrls.RemoveWhere(x => x.StartsWith(PdfClassTabRecordPrefix, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                PdfClassDebugLog.Write("PDF Class operation failed.", ex);
            }
        }
        /// <summary>
        /// Applies the same filter as unregistering, but writes the file only when a prefixed line
        /// was actually found. It does not touch openedUrls.
        /// </summary>
        private void RemoveStalePdfClassTabRecords()
        {
            try
            {
                string path = GetPdfClassTabStorePath();
                if (!File.Exists(path))
                    return;

                var existing = File.ReadAllLines(path)
                    .Select(x => x.Trim())
                    .Where(x => x.Length > 0)
                    .ToList();
                var remaining = existing
                    .Where(x => !x.StartsWith(PdfClassTabRecordPrefix, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Blank lines were already excluded from both lists, so the counts differ only
                // when prefixed lines were removed.
                if (remaining.Count != existing.Count)
                    File.WriteAllLines(path, remaining);
            }
            catch (Exception ex)
            {
                PdfClassDebugLog.Write("PDF Class operation failed.", ex);
            }
        }
        /// <summary>
        /// Closes the PDF class tabs of a session. An empty session id is accepted only while a
        /// session is being replaced. A request for a different session than the current one is
        /// ignored: with current "A", a request for "B" is only logged.
        /// </summary>
        private void ClosePdfClassTab(string sessionId)
        {
            string requestedSession = (sessionId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(requestedSession) && !_pdfClassReplacingSession)
            {
                PdfClassDebugLog.Write("PDF_END_IGNORED_NULL_SESSION currentSession=" + _pdfClassSessionId);
                return;
            }
            if (!string.IsNullOrWhiteSpace(requestedSession) &&
                !string.IsNullOrWhiteSpace(_pdfClassSessionId) &&
                !string.Equals(requestedSession, _pdfClassSessionId, StringComparison.Ordinal))
            {
                PdfClassDebugLog.Write("PDF_END_IGNORED_STALE_SESSION requested=" + requestedSession + ", current=" + _pdfClassSessionId);
                return;
            }
            // The generation and session are captured before teardown, so the deferred hide below
            // can tell whether a newer open happened in the meantime.
            long closeGeneration = Interlocked.Read(ref _pdfClassOpenGeneration);
            string closeSession = _pdfClassSessionId;
            // A blank sessionId selects every PDF class tab. Otherwise a tab matches only when the
            // second '|' field of its Tag equals sessionId exactly.
            var tabs = tabControl.TabPages.Cast<TabPage>()
                .Where(IsPdfClassTab)
                .Where(tab => string.IsNullOrWhiteSpace(sessionId) ||
                    (tab.Tag?.ToString()?.Split('|').Length > 1 &&
                    string.Equals(tab.Tag!.ToString()!.Split('|')[1], sessionId, StringComparison.Ordinal)))
                .ToList();
            // With no matching tabs, state is reset only for a blank or current session, and the
            // method returns without restoring the layout, hiding the window or changing the
            // selected tab.
            if (tabs.Count == 0)
            {
                if (string.IsNullOrWhiteSpace(sessionId) ||
                    string.Equals(sessionId, _pdfClassSessionId, StringComparison.Ordinal))
                    ResetPdfClassState();
                return;
            }
            // The timer is stopped and disposed before any WebView is disposed, so no tick touches
            // a control that is being torn down. StartPdfClassEventTimer creates a new timer
            // through ??= when needed.
            if (_pdfClassEventTimer != null)
            {
                _pdfClassEventTimer.Stop();
                _pdfClassEventTimer.Tick -= PdfClassEventTimer_Tick;
                _pdfClassEventTimer.Dispose();
                _pdfClassEventTimer = null;
            }
            // A drain that is still awaiting when this runs resets the flag again in its own
            // finally block.
            Interlocked.Exchange(ref _pdfClassEventDrainRunning, 0);
            foreach (TabPage tab in tabs)
                UnregisterPdfClassTabRecord(tab);
            foreach (TabPage tab in tabs)
            {
                try
                {
                    // Handlers are detached before Dispose so that no late callback reaches this
                    // form. The try around each WebView keeps one failure from skipping the rest.
                    foreach (WebView2 webView in FindPdfClassWebViews(tab))
                    {
                        try
                        {
                            webView.NavigationCompleted -= PdfClassNavigationCompleted;
                            if (webView.CoreWebView2 != null)
                            {
                                webView.CoreWebView2.WebMessageReceived -= PdfClassWebMessageReceived;
                                webView.CoreWebView2.Stop();
                            }
                            webView.Dispose();
                        }
                        catch { }
                    }
                    tabControl.TabPages.Remove(tab);
                    tab.Dispose();
                }
                catch { }
            }
            // Counted after the tabs are removed. The window is hidden only when a session is not
            // being replaced, the session opened on an empty workspace, and no content tab is
            // left.
            int remainingRealContent = CountPdfClassRealContentTabs();
            bool closeApplication = !_pdfClassReplacingSession &&
                                    _pdfClassOpenedOnEmptyWorkspace &&
                                    remainingRealContent == 0;
            if (remainingRealContent > 0)
            {
                // Clearing the flag lets the lesson layout be applied again for the content that
                // remains.
                _pdfClassLayoutApplied = false;
                ApplyPdfClassInternetOnlyLessonCondition();
            }
            else
                RestorePdfClassLayout();
            // ResetPdfClassState clears _pdfClassSessionId, so inside the deferred callback that
            // field is empty unless a new open has set it since.
            _pdfClassResourceTabLabels.Clear();
            _pdfClassResourceTabBar = null;
            _pdfClassViewerHost = null;
            _pdfClassLessonLayout = null;
            ResetPdfClassState();
            // BeginInvoke runs the hide only after messages already queued have been processed. If
            // the generation changed, for example from 5 to 6, or a different session is now
            // current, the hide is cancelled. Hide only conceals the window; the process keeps
            // running.
            if (closeApplication)
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        long currentGeneration = Interlocked.Read(ref _pdfClassOpenGeneration);
                        if (currentGeneration != closeGeneration ||
                            (!string.IsNullOrWhiteSpace(_pdfClassSessionId) &&
                             !string.Equals(_pdfClassSessionId, closeSession, StringComparison.Ordinal)))
                        {
                            PdfClassDebugLog.Write("PDF_END_CANCELLED_BY_NEW_OPEN closeGeneration=" + closeGeneration +
                                ", currentGeneration=" + currentGeneration +
                                ", closeSession=" + closeSession +
                                ", currentSession=" + _pdfClassSessionId);
                            return;
                        }
                        PdfClassDebugLog.Write("PDF_END_FINAL_SESSION_CHECK passed. session=" + closeSession +
                            ", generation=" + closeGeneration + ". Hiding empty PDF-only window.");
                        Hide();
                    }));
                }
                catch (Exception ex)
                {
                    PdfClassDebugLog.Write("PDF_CLASS_END hide scheduling failed.", ex);
                }
            }
            else if (_tabBeforePdfClass != null && tabControl.TabPages.Contains(_tabBeforePdfClass))
                tabControl.SelectedTab = _tabBeforePdfClass;
            else if (tabControl.TabPages.Count > 0)
                tabControl.SelectedIndex = 0;
            // Cleared on every path that gets past the early returns, so the next session captures
            // its own previous tab.
            _tabBeforePdfClass = null;
            _pdfClassOpenedOnEmptyWorkspace = false;
        }
        /// <summary>
        /// Counts tabs that are not PDF class tabs, not the "+" tab, and not blank placeholders (no
        /// text, no tag and no controls). On an exception it returns 1, which makes the caller
        /// treat the workspace as not empty and keep the window shown.
        /// </summary>
        private int CountPdfClassRealContentTabs()
        {
            try
            {
                return tabControl.TabPages.Cast<TabPage>().Count(tab =>
                {
                    if (IsPdfClassTab(tab))
                        return false;
                    string text = (tab.Text ?? string.Empty).Trim();
                    if (text == "+")
                        return false;
                    string tag = tab.Tag?.ToString() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(text) &&
                        string.IsNullOrWhiteSpace(tag) &&
                        tab.Controls.Count == 0)
                        return false;
                    return true;
                });
            }
            catch
            {
                return 1;
            }
        }
        /// <summary>
        /// Walks the control tree depth-first and yields each parent before its children, so
        /// WebViews nested at any depth are found.
        /// </summary>
        private static IEnumerable<WebView2> FindPdfClassWebViews(Control root)
        {
            foreach (Control child in root.Controls)
            {
                if (child is WebView2 webView)
                    yield return webView;
                foreach (WebView2 nested in FindPdfClassWebViews(child))
                    yield return nested;
            }
        }

        /// <summary>
        /// ToList takes a snapshot before the WebViews are disposed. Fields not listed here, such
        /// as the pipe, the writer, the timer and _pdfClassUiPending, are left unchanged.
        /// </summary>
        private void ResetPdfClassState()
        {
            foreach (var state in _pdfClassResourceViewers.Values.ToList())
            {
                try { state.WebView.Dispose(); } catch { }
            }
            _pdfClassResourceViewers.Clear();
            _pdfClassTab = null;
            _pdfClassWebView = null;
            _pdfClassViewerHost = null;
            _pdfClassLessonLayout = null;
            _pdfClassSessionId = string.Empty;
            _pdfClassFusionPlanId = string.Empty;
            _pdfClassSessionAliases.Clear();
            _pdfClassCurrentUrl = string.Empty;
            _pdfClassActiveResourceId = string.Empty;
            _pdfClassNavigationId = 0;
            _pdfClassReady = false;
            _pdfClassPending.Clear();
            _pdfClassCompactChromeApplied = false;
            _pdfClassChromeStateCaptured = false;
        }
        /// <summary>
        /// Returns an empty string for invalid JSON, a missing property, a root that is not an
        /// object, a value that is not a string, or a JSON null. The throwing cases land in the
        /// catch, and a null from GetString falls through to ?? string.Empty.
        /// </summary>
        private static string GetJsonString(string json, string propertyName)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty(propertyName, out var value))
                {
                    return value.GetString() ?? string.Empty;
                }
            }
            catch { }
            return string.Empty;
        }
        private static bool IsPdfClassTab(TabPage tabPage)
        {
            // A null tab or a null Tag gives false. The prefix match here is case-sensitive.
            return tabPage?.Tag?.ToString()?.StartsWith(PdfClassTabRecordPrefix, StringComparison.Ordinal) == true;
        }
        private static bool IsPdfClassLaunchPending()
        {
            try
            {
                // Reads HKEY_CURRENT_USER\Software\clfplatform. A missing key or value converts to
                // an empty string, so only the exact string "1" counts as pending.
                using (Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\clfplatform"))
                {
                    return string.Equals(Convert.ToString(key?.GetValue("pdfClassPending")), "1", StringComparison.Ordinal);
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// A looser test than the record prefix alone: any case-insensitive occurrence of the
        /// prefix or of either marker anywhere in the file counts. Read failures are logged and
        /// treated as no context.
        /// </summary>
        private static bool HasPersistedPdfClassContext()
        {
            try
            {
                string tabPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "cloudplatform", "t.bin");
                if (!File.Exists(tabPath))
                    return false;

                string raw = File.ReadAllText(tabPath);
                if (string.IsNullOrWhiteSpace(raw))
                    return false;

                return raw.IndexOf(PdfClassTabRecordPrefix, StringComparison.OrdinalIgnoreCase) >= 0 ||
                       raw.IndexOf("pdfclass://viewer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       raw.IndexOf("/files/pdfclass/", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception ex)
            {
                PdfClassDebugLog.Write("Failed to inspect t.bin for persisted PDF Class context.", ex);
                return false;
            }
        }
        private bool HasPdfClassStartupEvidence()
        {
            // Checks are evaluated in order and stop at the first true one, so the registry and
            // the file are read only when the launch flag is false.
            return _pdfClassInitialLaunchPending ||
                   IsPdfClassLaunchPending() ||
                   HasPersistedPdfClassContext() ||
                   !string.IsNullOrWhiteSpace(_pdfClassSessionId) ||
                   _pdfClassPending.Count > 0 ||
                   _pdfClassUiPending.Count > 0;
        }
        /// <summary>
        /// Checks every 250 ms until evidence appears, the timeout passes, or the form is
        /// disposing, then checks once more. Because this is a do-while loop, even a zero timeout
        /// checks twice, with one 250 ms delay in between.
        /// </summary>
        private async Task<bool> WaitForPdfClassStartupEvidenceAsync(TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow.Add(timeout);
            do
            {
                if (HasPdfClassStartupEvidence())
                    return true;
                await Task.Delay(250);
            }
            while (DateTime.UtcNow < deadline && !IsDisposed && !Disposing);
            return HasPdfClassStartupEvidence();
        }
        /// <summary>
        /// True only while the initial launch is pending and every tab is either a PDF class tab or
        /// the "+" tab, matched by its text or its tag. A missing or disposed tab control, or an
        /// exception, is treated as empty.
        /// </summary>
        private bool IsFirstPdfClassEmptyLaunch()
        {
            if (!_pdfClassInitialLaunchPending)
                return false;
            try
            {
                if (tabControl == null || tabControl.IsDisposed)
                    return true;
                foreach (TabPage tabPage in tabControl.TabPages)
                {
                    if (IsPdfClassTab(tabPage))
                        continue;
                    string text = (tabPage.Text ?? string.Empty).Trim();
                    string tag = Convert.ToString(tabPage.Tag) ?? string.Empty;
                    if (text == "+" || tag == "+")
                        continue;
                    return false;
                }
                return true;
            }
            catch
            {
                return true;
            }
        }
        /// <summary>
        /// Closes the current session's tabs first, then requests cancellation before disposing the
        /// pipe, and then disposes and clears the cancellation source.
        /// </summary>
        private void DisposePdfClassIntegration()
        {
            if (!string.IsNullOrWhiteSpace(_pdfClassSessionId))
                ClosePdfClassTab(_pdfClassSessionId);
            try { _pdfClassPipeCts?.Cancel(); } catch { }
            try { _pdfClassPipe?.Dispose(); } catch { }
            _pdfClassPipeCts?.Dispose();
            _pdfClassPipeCts = null;
        }
    }
}
