/*
 * Manages the per-resource WebView2 viewers of the PDF class lesson and the tab strip that lets a
 * student switch between them. Viewers are created per normalized resource key and cached in
 * _pdfClassResourceViewers. Switching shows one cached view, hides the rest, and copies its URL,
 * ready flag and navigation id into the shared _pdfClass* fields that act as the current viewer. A
 * JSON payload sets the teacher's active resource and whether students may navigate, and it adds,
 * retitles or removes tab labels. Entering the lesson saves the split-container and panel layout
 * once so that RestorePdfClassLayout can put it back.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using WFToolTip = System.Windows.Forms.ToolTip;
using System.Text.Json;

namespace renraNor
{
    public partial class Form1 : Form
    {

        /// <summary>
        /// Handles a student's tab click. It only switches to viewers that are already cached and
        /// never creates one, and it does nothing while navigation is disallowed or the id is
        /// blank.
        /// </summary>
        private void ActivatePdfClassStudentResource(string resourceId)
        {
            if (!_pdfClassStudentNavigationAllowed || string.IsNullOrWhiteSpace(resourceId))
                return;

            // A tab whose viewer has not been created yet is only logged, so the click has no
            // visible effect.
            if (!_pdfClassResourceViewers.TryGetValue(resourceId, out var state))
            {
                PdfClassDebugLog.Write("PDF_STUDENT_TAB_CACHE_MISS resource=" + resourceId);
                return;
            }

            // Hide students' own earlier-selected resources without evicting them.
            // This stores connected/login resources in a cache instead of discarding them.
            foreach (var candidate in _pdfClassResourceViewers.Values)
                candidate.WebView.Visible = ReferenceEquals(candidate, state);

            // Both ids move to the clicked resource. The selected id is what
            // UpdatePdfClassResourceTabs keeps while navigation stays allowed.
            _pdfClassStudentSelectedResourceId = resourceId;
            _pdfClassActiveResourceId = resourceId;
            _pdfClassWebView = state.WebView;
            _pdfClassCurrentUrl = state.Url;
            _pdfClassReady = state.Ready;
            _pdfClassNavigationId = state.NavigationId;
            // Pending commands are dropped, not carried over to the view being switched in.
            _pdfClassPending.Clear();
            state.WebView.Visible = true;
            state.WebView.BringToFront();
            RefreshPdfClassResourceTabVisuals();

            PdfClassDebugLog.Write("PDF_STUDENT_TAB_SWITCH resource=" + resourceId +
                ", ready=" + state.Ready);
        }

        /// <summary>
        /// Rebuilds the tab labels from a JSON payload. Malformed JSON or any other exception is
        /// logged, and the fields already set before the failure stay set. The navigation flag is
        /// updated before the student's selection is checked, so a payload that turns navigation
        /// off takes effect at once.
        /// </summary>
        private void UpdatePdfClassResourceTabs(string payload)
        {
            try
            {
                if (_pdfClassResourceTabBar == null || _pdfClassResourceTabBar.IsDisposed)
                    return;

                using var document = System.Text.Json.JsonDocument.Parse(payload);
                var root = document.RootElement;
                // A missing or non-string active id becomes an empty string rather than null.
                var active = root.TryGetProperty("fusionActiveResourceId", out var activeElement) &&
                             activeElement.ValueKind == System.Text.Json.JsonValueKind.String
                      ? activeElement.GetString() ?? string.Empty
                      : string.Empty;

                _pdfClassTeacherActiveResourceId = active;

                // The flag changes only when the property is present. JSON true, or a string that
                // bool.TryParse reads as true (for example "True" or "true"), enables navigation.
                // Any other value, such as false, a number or "yes", disables it. When the
                // property is absent the previous value is kept.
                if (root.TryGetProperty("fusionStudentNavigationAllowed", out var navigationElement))
                    _pdfClassStudentNavigationAllowed =
                        navigationElement.ValueKind == System.Text.Json.JsonValueKind.True ||
                        (navigationElement.ValueKind == System.Text.Json.JsonValueKind.String &&
                         bool.TryParse(navigationElement.GetString(), out var parsedNavigationAllowed) &&
                         parsedNavigationAllowed);

                // Example: the teacher is on r2 and the student picked r1. With navigation allowed
                // the student stays on r1. With it disallowed, or with no earlier pick, the
                // selection follows the teacher to r2.
                if (!_pdfClassStudentNavigationAllowed || string.IsNullOrWhiteSpace(_pdfClassStudentSelectedResourceId))
                    _pdfClassStudentSelectedResourceId = active;

                _pdfClassActiveResourceId = GetPdfClassDisplayedActiveResourceId();

                // Without a tabs array the method returns here, so the existing labels, the bar
                // visibility and the row height stay as they were.
                if (!root.TryGetProperty("fusionTabs", out var tabs) ||
                    tabs.ValueKind != System.Text.Json.JsonValueKind.Array)
                    return;

                // The set collects the ids in this payload so that labels missing from it can be
                // removed below. Ordinal comparison makes ids that differ only in case separate
                // tabs.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var tab in tabs.EnumerateArray())
                {
                    var resourceId = tab.TryGetProperty("resourceId", out var resourceElement) &&
                                     resourceElement.ValueKind == System.Text.Json.JsonValueKind.String
                        ? resourceElement.GetString() ?? string.Empty
                        : string.Empty;
                    // Tabs with a blank id get no label and are left out of the seen set.
                    if (string.IsNullOrWhiteSpace(resourceId))
                        continue;

                    seen.Add(resourceId);
                    var title = tab.TryGetProperty("title", out var titleElement) &&
                                titleElement.ValueKind == System.Text.Json.JsonValueKind.String
                        ? titleElement.GetString() ?? string.Empty
                        : string.Empty;
                    var type = tab.TryGetProperty("resourceType", out var typeElement) &&
                               typeElement.ValueKind == System.Text.Json.JsonValueKind.String
                        ? typeElement.GetString() ?? string.Empty
                        : string.Empty;

                                        // An existing label is reused unless it has been disposed,
                                        // in which case a new one replaces it. New labels are
                                        // appended to the tab bar's Controls, and reused ones are
                                        // not reordered.
                                        if (!_pdfClassResourceTabLabels.TryGetValue(resourceId, out var label) ||
                        label.IsDisposed)
                    {
                        label = new Label
                        {
                            AutoSize = true,
                            TextAlign = ContentAlignment.MiddleLeft,
                            Padding = new Padding(
                                PdfClassScaleLogical(12),
                                PdfClassScaleLogical(6),
                                PdfClassScaleLogical(12),
                                PdfClassScaleLogical(6)),
                            Margin = new Padding(
                                PdfClassScaleLogical(2),
                                0,
                                PdfClassScaleLogical(4),
                                0),
                            Font = new Font(
                                Font.FontFamily,
                                Math.Max(8.5f, Font.Size - 0.5f),
                                FontStyle.Regular),
                            Cursor = Cursors.Default,
                            // Mono sizes an auto-sized bordered label too short for its text with
                            // GDI text rendering and then draws no text; GDI+ rendering sizes it right.
                            UseCompatibleTextRendering = Type.GetType("Mono.Runtime") != null,
                            Tag = resourceId
                        };

                        // Each handler captures its own copy of the id. Clicks go through
                        // ActivatePdfClassStudentResource, so they are ignored while navigation is
                        // disallowed.
                        var clickId = resourceId;
                        label.Click += (_, __) => ActivatePdfClassStudentResource(clickId);
                        _pdfClassResourceTabLabels[resourceId] = label;
                        _pdfClassResourceTabBar.Controls.Add(label);
                    }

                    // Text and border are set on every update, so a changed title or type shows on
                    // labels that were reused.
                    label.Text = CompactPdfClassResourceTitle(type, title);
                    label.BorderStyle = BorderStyle.FixedSingle;
                }

                // ToList takes a snapshot because the dictionary is modified inside the loop. Each
                // entry is removed before disposal, so a failing Remove or Dispose still leaves
                // the label out of the dictionary.
                foreach (var stale in _pdfClassResourceTabLabels.Keys
                             .Where(key => !seen.Contains(key))
                             .ToList())
                {
                    var label = _pdfClassResourceTabLabels[stale];
                    _pdfClassResourceTabLabels.Remove(stale);
                    try
                    {
                        _pdfClassResourceTabBar.Controls.Remove(label);
                        label.Dispose();
                    }
                    catch
                    {
                    }
                }

                // The bar shows only with two or more tabs. With zero or one tab, row 0 is set to
                // height 0, and with two tabs it gets the scaled 38 logical units.
                var visible = _pdfClassResourceTabLabels.Count >= 2;
                _pdfClassResourceTabBar.Visible = visible;
                if (_pdfClassLessonLayout != null &&
                    !_pdfClassLessonLayout.IsDisposed &&
                    _pdfClassLessonLayout.RowStyles.Count > 0)
                    _pdfClassLessonLayout.RowStyles[0].Height = visible ? PdfClassScaleLogical(38) : 0;
                RefreshPdfClassResourceTabVisuals();
                PdfClassDebugLog.Write("[PDF_CLASS_RESOURCE_TABS] count=" +
                                            _pdfClassResourceTabLabels.Count +
                                            ", teacherActive=" + _pdfClassTeacherActiveResourceId +
                                            ", studentActive=" + _pdfClassStudentSelectedResourceId +
                                            ", navigationAllowed=" + _pdfClassStudentNavigationAllowed +
                                            ", visible=" + visible +
                                            ", tabBottom=" + _pdfClassResourceTabBar.Bottom +
                                            ", viewerTop=" + (_pdfClassViewerHost?.Top ?? -1));
            }
            catch (Exception ex)
            {
                PdfClassDebugLog.Write("PDF Class resource tab update failed.", ex);
            }
        }



        /// <summary>
        /// Switches the window into the lesson layout. The original layout is captured only while
        /// _pdfClassLayoutApplied is false, so repeated calls do not overwrite the saved state with
        /// the lesson layout. The flag is set last, so a failure before that point makes the next
        /// call capture the layout again.
        /// </summary>
        private void ApplyPdfClassFullLayout()
        {
            try
            {
                // PDF Class는 별도 window가 아니라 같은 프로그램 내부의 "PDF Class" 탭만 사용한다.
                // 들어갈 때는 PDF Class 탭만 보이게 하고, 학생의 인터넷 연결상태만 별도로 검사해 저장한다.
                // 처음 들어갈 때의 화면 상태를 RestorePdfClassLayout 이 되돌릴 수 있게 저장한다.
                if (!_pdfClassLayoutApplied)
                {
                    _pdfClassOldSplit1Panel1Collapsed = splitContainer1.Panel1Collapsed;
                    _pdfClassOldSplit1Panel2Collapsed = splitContainer1.Panel2Collapsed;
                    _pdfClassOldSplit2Panel1Collapsed = splitContainer2.Panel1Collapsed;
                    _pdfClassOldSplit2Panel2Collapsed = splitContainer2.Panel2Collapsed;
                    _pdfClassOldBrowserToolbarVisible = paneltoolstrip?.Visible ?? false;
                    _pdfClassOldPanelTabDock = paneltabcontrol.Dock;
                    _pdfClassOldPanelTabBounds = paneltabcontrol.Bounds;
                    _pdfClassOldPanelTabAutoScroll = paneltabcontrol.AutoScroll;
                }
                ApplyPdfClassInternetOnlyLessonCondition();

                paneltabcontrol.Visible = true;
                tabControl.Visible = true;

                // The PDF Class tab is selected only when it exists and is still among the tab
                // pages.
                if (_pdfClassTab != null && tabControl.TabPages.Contains(_pdfClassTab))
                {
                    tabControl.SelectedTab = _pdfClassTab;
                }

                SyncPdfClassBrowserChrome();
                _pdfClassLayoutApplied = true;
            }
            catch (Exception ex)
            {
                PdfClassDebugLog.Write("PDF Class operation failed.", ex);
            }
        }

        /// <summary>
        /// Puts back the layout saved by ApplyPdfClassFullLayout, and does nothing unless that
        /// layout is currently applied.
        /// </summary>
        private void RestorePdfClassLayout()
        {
            if (!_pdfClassLayoutApplied)
                return;

            try
            {
                RestorePdfClassBrowserChromeOnly();
                // Both panels are expanded first to give a known starting state, because a
                // SplitContainer keeps at most one panel collapsed. The saved flags are then
                // written over that state.
                splitContainer1.Panel1Collapsed = false;
                splitContainer1.Panel2Collapsed = false;
                splitContainer2.Panel1Collapsed = false;
                splitContainer2.Panel2Collapsed = false;

                splitContainer1.Panel1Collapsed = _pdfClassOldSplit1Panel1Collapsed;
                splitContainer1.Panel2Collapsed = _pdfClassOldSplit1Panel2Collapsed;
                splitContainer2.Panel1Collapsed = _pdfClassOldSplit2Panel1Collapsed;
                splitContainer2.Panel2Collapsed = _pdfClassOldSplit2Panel2Collapsed;

                if (paneltoolstrip != null)
                    paneltoolstrip.Visible = _pdfClassOldBrowserToolbarVisible;
                paneltabcontrol.Dock = _pdfClassOldPanelTabDock;
                paneltabcontrol.Bounds = _pdfClassOldPanelTabBounds;
                paneltabcontrol.AutoScroll = _pdfClassOldPanelTabAutoScroll;
            }
            catch (Exception ex)
            {
                PdfClassDebugLog.Write("PDF Class operation failed.", ex);
            }
            finally
            {
                // The flag is cleared even when restoring fails, so the next
                // ApplyPdfClassFullLayout captures the layout again.
                _pdfClassLayoutApplied = false;
            }
        }





        /// <summary>
        /// A trimmed resource id wins. Otherwise the key is "legacy:" plus the trimmed, lowercased
        /// URL. Example: id "  r7 " gives "r7", while an empty id with url " Docs/A.PDF " gives
        /// "legacy:docs/a.pdf". A null url gives "legacy:".
        /// </summary>
        private string NormalizePdfClassResourceKey(string resourceId, string url)
        {
            if (!string.IsNullOrWhiteSpace(resourceId))
                return resourceId.Trim();
            return "legacy:" + (url ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Finds a cached viewer by reference identity of its WebView2 with a linear scan. Returns
        /// null for a null view or a view that is not cached.
        /// </summary>
        private PdfClassResourceViewerState FindPdfClassResourceViewer(WebView2 view)
        {
            if (view == null)
                return null;
            return _pdfClassResourceViewers.Values.FirstOrDefault(x => ReferenceEquals(x.WebView, view));
        }

        /// <summary>
        /// Shows a cached viewer the same way the student path does, but leaves the selected and
        /// active resource ids and the tab visuals unchanged. It does nothing when the class tab
        /// does not exist.
        /// </summary>
        private void ActivatePdfClassResourceViewer(
            PdfClassResourceViewerState state,
            string payload)
        {
            if (_pdfClassTab == null)
                return;

            foreach (var candidate in _pdfClassResourceViewers.Values)
                candidate.WebView.Visible = ReferenceEquals(candidate, state);

            _pdfClassWebView = state.WebView;
            _pdfClassCurrentUrl = state.Url;
            _pdfClassReady = state.Ready;
            _pdfClassNavigationId = state.NavigationId;
            _pdfClassPending.Clear();
            state.WebView.Visible = true;
            state.WebView.BringToFront();

            PdfClassDebugLog.Write(
                "PDF_RESOURCE_CACHE_SWITCH resource=" + state.ResourceId +
                ", ready=" + state.Ready +
                ", url=" + state.Url +
                ", cached=" + _pdfClassResourceViewers.Count);

            // For non-web resource types the payload is forwarded as command 135. It is sent at
            // once when the view is ready and has a CoreWebView2, and queued otherwise. The queue
            // was just cleared, so the queue then holds only this command.
            if (!IsPdfClassWebResourceType(state.ResourceType))
            {
                if (state.Ready && state.WebView.CoreWebView2 != null)
                    _ = ApplyPdfClassCommandAsync(
                        135,
                        payload);
                else
                    QueuePdfClassCommand(
                        135,
                        payload);
            }
        }

        /// <summary>
        /// Builds a hidden, fill-docked WebView2 inside the viewer host, initializes it, wires the
        /// shared handlers, and caches it under the normalized key with Ready false. Throws
        /// InvalidOperationException when the class tab or the viewer host is missing.
        /// </summary>
        private async Task<PdfClassResourceViewerState> CreatePdfClassResourceViewerAsync(
            string resourceId,
            string url,
            string resourceType)
        {
            if (_pdfClassTab == null)
                throw new InvalidOperationException("PDF class container is not created.");

            var key = NormalizePdfClassResourceKey(resourceId, url);

            var webView = new WebView2
            {
                Dock = DockStyle.Fill,
                Visible = false
            };

            if (_pdfClassViewerHost == null ||
                _pdfClassViewerHost.IsDisposed)
                throw new InvalidOperationException(
                    "PDF class viewer host is not created.");

            _pdfClassViewerHost.Controls.Add(webView);

            var userData = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "AIClass",
                "PdfClassWebView2");

            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(userData);

            // The autoplay switch lets lesson media start without a user click.
            var options = new CoreWebView2EnvironmentOptions(
                "--autoplay-policy=no-user-gesture-required");

            // Each viewer gets its own environment object, but all of them point at the same user
            // data folder, so they share one browser profile, including cookies.
            var environment =
                await CoreWebView2Environment.CreateAsync(null, userData, options);

            await webView.EnsureCoreWebView2Async(environment);

            // The default context menu is enabled only for web resource types.
            webView.CoreWebView2.Settings
                .AreDefaultContextMenusEnabled =
                IsPdfClassWebResourceType(resourceType);

            // For non-web types the handler leaves the request untouched. For web types only
            // clipboard read is granted automatically, matched by the enum name
            // case-insensitively. The try/catch keeps the handler from throwing.
            webView.CoreWebView2.PermissionRequested += (_, args) =>
            {
                try
                {
                    if (!IsPdfClassWebResourceType(resourceType))
                        return;
                    if (string.Equals(
                        args.PermissionKind.ToString(),
                        "ClipboardRead",
                        StringComparison.OrdinalIgnoreCase))
                        args.State = CoreWebView2PermissionState.Allow;
                }
                catch
                {
                }
            };

            // The media log script is registered before any navigation, so it runs in every
            // document this view creates.
            await webView.CoreWebView2
                .AddScriptToExecuteOnDocumentCreatedAsync(PdfClassMediaLogScript);

            // A process failure is only logged with the session and resource key. Nothing here
            // recovers the view.
            webView.CoreWebView2.ProcessFailed += (sender, args) =>
            {
                PdfClassDebugLog.Write(
                    "WebView2 ProcessFailed. kind=" +
                    args.ProcessFailedKind +
                    ", session=" + _pdfClassSessionId +
                    ", resource=" + key);
            };

            webView.CoreWebView2.WebMessageReceived +=
                PdfClassWebMessageReceived;

            webView.CoreWebView2.NavigationStarting +=
                PdfClassNavigationStarting;

            webView.NavigationCompleted +=
                PdfClassNavigationCompleted;

            // ResourceType is stored as an empty string when null, and Ready starts false.
            var state = new PdfClassResourceViewerState
            {
                ResourceId = key,
                Url = url,
                ResourceType = resourceType ?? string.Empty,
                WebView = webView,
                Ready = false
            };

            // The indexer overwrites any cached entry that has the same key.
            _pdfClassResourceViewers[key] = state;

            PdfClassDebugLog.Write(
                "PDF_RESOURCE_CACHE_ADD resource=" + key +
                ", cached=" + _pdfClassResourceViewers.Count +
                ", url=" + url);

            return state;
        }
    }
}
