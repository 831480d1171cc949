/*
 * Closes the tabs that a remote request names by URL, and brings the window up for PDF class work.
 * CloseRemoteTabAsync sends PDF class targets to ClosePdfClassTab. For any other target it
 * collects the matching tabs and clears the preselected-tab state and files if that tab is among
 * them. It then removes and disposes the tabs and drops the URL from the saved tab list and from
 * openedUrls. EnsurePdfClassShellReadyAsync shows the form maximized, then either waits up to five
 * seconds for a setup already running or runs WebSetup itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using IOPath = System.IO.Path;

namespace renraNor
{
    public partial class Form1 : Form
    {
        private async Task CloseRemoteTabAsync(string url)
        {
            if (IsPdfClassRemoteFocusTarget(url))
            {
                // A null session id is logged as <current> and passed on unchanged to
                // ClosePdfClassTab.
                string sessionId = ExtractPdfClassSessionIdFromTabRecord(url);
                PdfClassDebugLog.Write("Remote tab close routed to ClosePdfClassTab. target=" + url + ", session=" + (sessionId ?? "<current>"), null);
                ClosePdfClassTab(sessionId);
                return;
            }

            try
            {
                if (url.StartsWith("file", StringComparison.OrdinalIgnoreCase))
                    url = IOPath.GetFileNameWithoutExtension(url);
            }
            catch { }

            string closeKey = NormalizeRemoteFocusKey(url);
            // A tab matches when its whole Tag, or any trimmed non-empty part of the Tag split on
            // '|', normalizes to the URL's key, ignoring case; Tag "a|b" yields the candidates
            // "a", "b" and "a|b". PDF class tabs and tabs with a null or blank Tag never match.
            List<TabPage> tabsToClose = tabControl.TabPages.Cast<TabPage>().Where(tab =>
            {
                if (tab.Tag == null || IsPdfClassTab(tab))
                    return false;

                string tag = tab.Tag.ToString() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(tag))
                    return false;

                IEnumerable<string> candidates = tag.Split('|')
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Concat(new[] { tag });
                return candidates.Any(candidate => string.Equals(NormalizeRemoteFocusKey(candidate), closeKey, StringComparison.OrdinalIgnoreCase));
            }).ToList();

            // For this one host, the tab whose title contains the fixed label is closed even if
            // its Tag does not match; the Contains check stops it being added twice.
            if (url.Contains("nct.ontactedu.co.kr", StringComparison.OrdinalIgnoreCase))
            {
                TabPage integratedTab = tabControl.TabPages.Cast<TabPage>().FirstOrDefault(tab => tab.Text.Contains("통합학습창"));
                if (integratedTab != null && !tabsToClose.Contains(integratedTab))
                    tabsToClose.Add(integratedTab);
            }

            // When nothing matched, no state or file is touched.
            if (tabsToClose.Count == 0)
                return;

            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string platformFolder = IOPath.Combine(userProfile, "cloudplatform");
            string tabsFile = IOPath.Combine(platformFolder, "t.bin");
            string selectedTabFile = IOPath.Combine(platformFolder, "ts.bin");
            string focusTabFile = IOPath.Combine(platformFolder, "tf.bin");

            // The preselected tab counts as closing if preSelectedTab equals the URL itself or any
            // focus candidate of a tab being closed.
            bool closingPreSelected =
                (!string.IsNullOrWhiteSpace(preSelectedTab) && RemoteFocusTargetsEqual(preSelectedTab, url)) ||
                tabsToClose.Any(tab => GetRemoteFocusCandidates(tab).Any(candidate =>
                    !string.IsNullOrWhiteSpace(preSelectedTab) && RemoteFocusTargetsEqual(candidate, preSelectedTab)));

            // The previous value is restored in finally, so a nested call leaves the flag as the
            // outer call set it.
            bool wasRemoteTabClosing = _isRemoteTabClosing;
            _isRemoteTabClosing = true;
            try
            {
                if (closingPreSelected)
                {
                    // Clearing preSelectedTab and deleting the selected and focus files keeps the
                    // closed tab from being selected again; each delete fails quietly on its own.
                    suspendSelecting = false;
                    preSelectedTab = "";
                    try
                    {
                        if (File.Exists(selectedTabFile))
                            File.Delete(selectedTabFile);
                    }
                    catch { }
                    try
                    {
                        if (File.Exists(focusTabFile))
                            File.Delete(focusTabFile);
                    }
                    catch { }
                }

                // Loops over a copy and skips tabs already gone; it stops while one tab remains,
                // so the control is never emptied and any later matches stay open.
                foreach (TabPage tab in tabsToClose.ToList())
                {
                    if (!tabControl.TabPages.Contains(tab))
                        continue;
                    if (tabControl.TabCount <= 1)
                        break;

                    int index = tabControl.TabPages.IndexOf(tab);
                    bool wasSelected = tabControl.SelectedTab == tab;
                    // The WebView is looked up before removal and stopped, but disposed only after
                    // the next tab has been shown.
                    WebView2 webView = FindWebView2(tab);
                    if (webView != null)
                    {
                        try { webView.CoreWebView2?.Stop(); } catch { }
                    }

                    tabControl.TabPages.Remove(tab);

                    if (wasSelected && tabControl.TabPages.Count > 0)
                    {
                        // Selects the tab that moved into the removed slot, or the new last tab:
                        // removing index 3 of 4 tabs selects index 2.
                        int nextIndex = Math.Min(Math.Max(index, 0), tabControl.TabPages.Count - 1);
                        tabControl.SelectedIndex = nextIndex;
                        TabPage nextTab = tabControl.SelectedTab;
                        if (nextTab != null)
                        {
                            nextTab.Visible = true;
                            nextTab.BringToFront();
                            WebView2 nextWebView = FindWebView2(nextTab);
                            if (nextWebView != null)
                            {
                                nextWebView.Visible = true;
                                nextWebView.BringToFront();
                            }
                        }
                    }

                    try { webView?.Dispose(); } catch { }
                    try { tab.Dispose(); } catch { }
                }

                try
                {
                    if (File.Exists(tabsFile))
                    {
                        string[] lines = File.ReadAllLines(tabsFile);
                        // Saved lines are trimmed and blanks dropped; PDF class records are always
                        // kept, other lines only if they differ from the URL.
                        string[] keptLines = lines
                            .Select(line => line.Trim())
                            .Where(line => !string.IsNullOrWhiteSpace(line))
                            .Where(line => line.StartsWith(PdfClassTabRecordPrefix, StringComparison.OrdinalIgnoreCase) || !RemoteFocusTargetsEqual(line, url))
                            .ToArray();
                        // The file is rewritten only when a line was dropped, judged against the
                        // count of non-blank original lines; lastModifiedTime then takes the new
                        // write time.
                        if (keptLines.Length != lines.Count(line => !string.IsNullOrWhiteSpace(line)))
                        {
                            TabStateFileStore.WriteNonEmptyAtomic(tabsFile, keptLines, "remote-close");
                            lastModifiedTime = File.GetLastWriteTime(tabsFile);
                        }
                    }
                }
                catch { }

                // Matches are copied to a list first so they can be removed from openedUrls while
                // iterating.
                foreach (string opened in openedUrls.Where(opened => RemoteFocusTargetsEqual(opened, url)).ToList())
                    openedUrls.Remove(opened);

                UpdateUrlTextBoxWithCurrentTabUrl();
                tabControl.Invalidate();
                tabControl.Update();
            }
            finally
            {
                _isRemoteTabClosing = wasRemoteTabClosing;
                if (closingPreSelected)
                    suspendSelecting = false;
            }
        }

        private async Task EnsurePdfClassShellReadyAsync()
        {
            // Returns at once once the shell is ready, so repeat calls do nothing.
            if (_pdfClassShellReady)
                return;

            try
            {
                _pdfClassInitialLaunchPending = true;
                Show();
                Opacity = 1d;
                WindowState = FormWindowState.Maximized;

                if (isWebSetupStarted)
                {
                    // Waits on the setup's completion source or a 5000 ms delay, whichever ends
                    // first; a timeout, or completion without the ready flag, returns and leaves
                    // the open pending.
                    Task completed = await Task.WhenAny(_pdfClassShellReadyTcs.Task, Task.Delay(5000));
                    if (completed != _pdfClassShellReadyTcs.Task || !_pdfClassShellReady)
                    {
                        PdfClassDebugLog.Write("PDF_SHELL_WAIT_TIMEOUT open deferred; shell initialization still in progress.", null);
                        return;
                    }
                }
                else
                {
                    await WebSetup();
                }

                // WebSetup can finish without the shell becoming ready, in which case the lesson
                // condition is not applied.
                if (!_pdfClassShellReady)
                {
                    PdfClassDebugLog.Write("PDF_SHELL_NOT_READY after WebSetup; OPEN remains pending.", null);
                    return;
                }

                ApplyPdfClassInternetOnlyLessonCondition();
                BringToFront();
                Activate();
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so the caller cannot tell a failure from
                // success.
                PdfClassDebugLog.Write("PDF Class operation failed.", ex);
            }
        }
    }
}
