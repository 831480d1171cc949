/*
 * Keeps the window's tabs in step with control files that another process writes to the user
 * profile's cloudplatform folder, and decides whether the window may really close. A polling
 * method consumes a close list and a focus request, syncs an open-tab list, and then follows a
 * selection file. It keeps openedUrls, preSelectedTab and lastModifiedTime as state between polls.
 * Normalizers turn addresses, file names, YouTube ids and tab records into keys that can be
 * compared, and a scoring search picks the tab for a focus target. Close requests are turned into
 * minimizing unless current-user registry values mark the class as ended, in which case auxiliary
 * windows close and the process exits after cleanup.
 */
using System;
using System.Data;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Linq;
using System.IO;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Net;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.Header;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.Window;
using File = System.IO.File;
using HtmlAgilityPack;
using System.Reflection.Emit;
using static renraNor.Form1.MyTabControl;
using System.IO.Pipes;
using System.Threading.Tasks;
using renraNor;
using System.Runtime.InteropServices;
using PdfiumViewer;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using System.Runtime.CompilerServices;


namespace renraNor
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Runs on each poll: consumes the tab-close file (tc.bin), the selection files (ts.bin,
        /// tf.bin) and the open-tab list (t.bin) under the user profile's cloudplatform folder,
        /// then syncs the tab control to them. While warmUpPolls is positive, each call only counts it
        /// down, so the first polls are skipped.
        /// </summary>
        private async void CheckFileAndOpenNewTabs()
        {
            if (warmUpPolls >= 1)
            {
                warmUpPolls -= 1;
                return;
            }

            // The method awaits retries and tab creation, so a later poll can start while this one
            // is suspended. This flag makes such a poll return at once, and the finally block at
            // the end clears it even when an exception ends the run.
            if (checkFileAndOpenNewTabsRunning)
            {
                return;
            }

            checkFileAndOpenNewTabsRunning = true;
            try
            {
                string userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string cloudplatformPath = Path.Combine(userProfilePath, "cloudplatform");

                string tabsFile = Path.Combine(cloudplatformPath, "t.bin"); // t.bin file path for open-tab list sync
                TabStateFileStore.RestoreBackupIfNeeded(tabsFile);

                // get delete tab path
                string closeTabsFile = Path.Combine(cloudplatformPath, "tc.bin"); // tc.bin
                // get selected tab path
                string selectedTabFile = Path.Combine(cloudplatformPath, "ts.bin"); // ts.bin
                // get selecte tab path
                string focusTabFile = Path.Combine(cloudplatformPath, "tf.bin"); // tf.bin

                // delete tab
                string fileContent = null;

                // Closing is handled first, so tabs named here are gone before the focus and list
                // steps search for tabs. The file is deleted right after reading, so each close
                // request is acted on at most once even if one of the closes below throws.
                if (File.Exists(closeTabsFile))
                {
                    var closedTabs = Array.Empty<string>();
                    try
                    {
                        // The open-tab line during deletion, delete the tab
                        closedTabs = File.ReadAllLines(closeTabsFile)
                            .Select(x => x.Trim())
                            .Where(x => !string.IsNullOrWhiteSpace(x))
                            .ToArray();
                        
                        // Delete the file after reading it
                        File.Delete(closeTabsFile);
                        
                        // Delete tab in line
                        foreach (var url in closedTabs)
                        {
                            if (IsPdfClassRemoteFocusTarget(url))
                            {
                                // t.bin 의 기록 줄(PDF_CLASS|세션|주소)이면 세션 id 만 넘겨야 현재 수업으로 알아본다.
                                string pdfSessionId = ExtractPdfClassSessionIdFromTabRecord(url) ?? url;
                                if (pdfSessionId.StartsWith("pdfclass://", StringComparison.OrdinalIgnoreCase))
                                {
                                    pdfSessionId = pdfSessionId.Substring("pdfclass://".Length);
                                }
                                ClosePdfClassTab(pdfSessionId);
                            }
                            else
                            {
                                await CloseRemoteTabAsync(url);
                            }
                        }
                    }
                    catch
                    {
                        // 닫기 파일은 소비하되, 삭제가 막혀도 계속 남아 반복되지 않도록 한 번 시도 후 정리한다.
                        try { File.Delete(closeTabsFile); } catch { }
                    }
                }

                // Move the tab
                if (File.Exists(focusTabFile))
                {
                    // The focus request is applied only after ts.bin and then tf.bin are deleted,
                    // each delete getting one retry after 500 ms. If ts.bin can't be removed,
                    // succeed stays false and tf.bin stays on disk, unapplied, for the next poll.
                    // A failed tf.bin delete still lets the finally block apply the focus.
                    fileContent = File.ReadAllText(focusTabFile);

                    bool succeed = true;

                    // Delete the ts folder
                    if (File.Exists(selectedTabFile))
                    {
                        try
                        {
                            File.Delete(selectedTabFile);
                        }
                        catch(Exception)
                        {
                            try
                            {
                                await Task.Delay(500);
                                File.Delete(selectedTabFile);
                            }
                            catch (Exception )
                            {
                                succeed = false;
                            }
                        }
                    }
                    
                    if(succeed)
                    {
                        try
                        {
                            File.Delete(focusTabFile);
                            // Move the tab
                        }
                        catch (Exception )
                        {
                            try
                            {
                                await Task.Delay(500);
                                File.Delete(focusTabFile);
                            }
                            catch (Exception )
                            {
                                succeed = false;
                            }
                        }
                        finally
                        {
                            suspendSelecting = false;

                            // A request equal to preSelectedTab is not applied again, but it
                            // clears preSelectedTab so the same target sent later is applied. A
                            // target with no matching tab also clears it.
                            if (!string.IsNullOrEmpty(fileContent) && !fileContent.Equals(preSelectedTab))
                            {
                                var selected = FindTabForRemoteFocus(fileContent);
                                if (selected != null)
                                {
                                    tabControl.SelectedTab = selected;
                                    preSelectedTab = fileContent;
                                }
                                else
                                {
                                    preSelectedTab = "";
                                }
                            }
                            else
                            {
                                preSelectedTab = "";
                            }
                        }
                    }

                    suspendSelecting = false;
                }

                // Check the open-tab list file and sync the tabs

                if (File.Exists(tabsFile))
                {
                    // Open tab file file time
                    DateTime fileModifiedTime = File.GetLastWriteTime(tabsFile);

                    //File has been changed.
                    if (fileModifiedTime > lastModifiedTime)
                    {
                        // The list is parsed again only when its write time moves past
                        // lastModifiedTime, so an unchanged t.bin costs one timestamp read per
                        // poll. fileUrls drops blank lines and exact repeats of a trimmed line.
                        string[] lines = File.ReadAllLines(tabsFile);
                        lastModifiedTime = fileModifiedTime;

                        // Check the tab to open
                        HashSet<string> fileUrls = new HashSet<string>(lines.Select(line => line.Trim()).Where(line => !string.IsNullOrEmpty(line)));

                        // Duplicate items in the open-tab list
                        HashSet<string> duplicateFileUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // seenGroupKeys holds one BuildGroupKey result per group met in this pass.
                        // It decides which line of an already-open group is kept and which later
                        // lines of that group are stripped from the file.
                        HashSet<string> seenGroupKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var url in fileUrls)
                        {
                            if (url.StartsWith(PdfClassTabRecordPrefix, StringComparison.OrdinalIgnoreCase))
                            {
                                // PDF Class 탭은 일반 URL/YouTube/duplicate 그룹핑을 우회하고, 기존 lines 내용을 삭제하지 않고 그대로 유지한다.
                                openedUrls.Add(url);
                                continue;
                            }

                            string normalizedUrl = NormalizeUrl(url);
                            string youtubeId = ExtractYoutubeId(url);
                            string fileOnly = NormalizeFileNameFromUrl(url);

                            string groupKey = BuildGroupKey(url, normalizedUrl, youtubeId, fileOnly);

                            // A line counts as already open when any entry in openedUrls shares
                            // its file name, YouTube id, normalized URL or join id. The checks run
                            // in that order, and once one matches the later ones are skipped.
                            bool isDuplicate = false;

                            // 1. 파일 이름으로 비교
                            if (!string.IsNullOrEmpty(fileOnly))
                            {
                                if (openedUrls.Any(x => Path.GetFileName(x).Equals(fileOnly, StringComparison.OrdinalIgnoreCase)))
                                    isDuplicate = true;
                            }

                            // 2. YouTube 영상 id로 비교
                            if (!isDuplicate && youtubeId != null)
                            {
                                if (openedUrls.Any(x => ExtractYoutubeId(x) == youtubeId))
                                    isDuplicate = true;
                            }

                            // 3. 일반 URL 비교 (민감한 차이 무시한 정규화)
                            if (!isDuplicate)
                            {
                                if (openedUrls.Any(x => NormalizeUrl(x).Equals(normalizedUrl, StringComparison.OrdinalIgnoreCase)))
                                    isDuplicate = true;
                            }

                            // 4. Join ID로 비교 (nct/hi.goe.go.kr 공통 체크)
                            if (!isDuplicate && url.Contains("nct.ontactedu.co.kr") && url.Contains("hi.goe.go.kr"))
                            {
                                // This check needs both class host strings somewhere in the line,
                                // while BuildGroupKey accepts either one. So a line naming only
                                // one host can get a JOIN group key without being matched here.
                                string joinId = ExtractJoinId(url);
                                if (!string.IsNullOrEmpty(joinId))
                                {
                                    // nct/hi 링크는 invite_link 경로에 초대코드가 바뀌어 전달되기도 하므로 동일 그룹으로 간주한다.
                                    isDuplicate = openedUrls.Any(x => x.EndsWith("/" + joinId, StringComparison.OrdinalIgnoreCase) ||
                                                                     x.Contains($"join/" + joinId, StringComparison.OrdinalIgnoreCase) ||
                                                                     x.Contains($"invite_link/" + joinId, StringComparison.OrdinalIgnoreCase));
                                }
                            }

                            // Suppose a.pdf is already open and the list holds two different
                            // addresses ending in a.pdf. The first line adds FILE:a.pdf to
                            // seenGroupKeys and is kept, and the second is queued for removal from
                            // t.bin.
                            if (isDuplicate)
                            {
                                // 다른 주소 표현이어도 같은 의미의 수업/영상이면 탭을 새로 만들지 않고 기존 탭을 유지한다.
                                // 동일 파일/영상/참여 코드가 중복 입력된 경우에는 파일의 중복 라인을 제거해 다음 폴링에서 다시 처리되지 않게 한다.
                                if (!seenGroupKeys.Add(groupKey))
                                    duplicateFileUrls.Add(url);
                                continue;
                            }
                            // 새로 여는 줄도 자기 그룹의 첫 줄로 기록해야 같은 동기화에서 뒤따르는 중복 줄이 지워진다.
                            seenGroupKeys.Add(groupKey);

                            // An absolute address whose path ends in .html (any case) opens the
                            // same-named file from the cloudplatform folder when one exists there,
                            // and otherwise opens the address itself. Every other line, including
                            // one Uri can't parse, opens as given.
                            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && Path.GetExtension(uri.LocalPath).Equals(".html", StringComparison.OrdinalIgnoreCase))
                            {
                                string htmlFilePath = Path.Combine(cloudplatformPath, Path.GetFileName(uri.LocalPath));

                                // The HTML file exists
                                if (System.IO.File.Exists(htmlFilePath))
                                {
                                    await CreateNewTab(htmlFilePath, "탭", true);
                                }
                                else
                                {
                                    await CreateNewTab(url, "탭", true);
                                }
                            }
                            else
                            {
                                //this is URL
                                await CreateNewTab(url, "탭", true);
                            }

                            // Those who opened recently
                            openedUrls.Add(url);
                        }

                        // 중복 라인을 목록 파일에서 제거한다.
                        if (duplicateFileUrls.Count > 0)
                        {
                            // Lines are matched by their trimmed text against the case-insensitive
                            // duplicate set, and the cleaned list is written back.
                            // lastModifiedTime is then read again from the new write time, so this
                            // rewrite is not taken as a fresh change on the next poll.
                            string[] cleanedLines = lines
                                .Where(line => !duplicateFileUrls.Contains(line.Trim()))
                                .ToArray();
                            TabStateFileStore.WriteNonEmptyAtomic(tabsFile, cleanedLines, "dedupe");
                            lastModifiedTime = File.GetLastWriteTime(tabsFile);
                        }

                        // 이전에 열었으나 최신 목록에 없는 탭만 닫는다.
                        List<string> removed = openedUrls
                            .Where(opened => !string.IsNullOrWhiteSpace(opened))
                            .Where(opened => !fileUrls.Any(f => RemoteFocusTargetsEqual(f, opened)))
                            .ToList();

                        // removed holds each nonblank entry of openedUrls that has no equivalent
                        // line in the new list, judged by RemoteFocusTargetsEqual, so a tab kept
                        // under another spelling of its address is not closed. Each entry is
                        // dropped from openedUrls before its tab is closed.
                        foreach (var url in removed)
                        {
                            if (string.IsNullOrWhiteSpace(url))
                                continue;

                            // 여전히 파일에 있으면 유지
                            bool exists = fileUrls.Any(f => RemoteFocusTargetsEqual(f, url));

                            if (!exists)
                            {
                                openedUrls.Remove(url);
                                await CloseRemoteTabAsync(url);
                            }
                        }
                    }
                }

                // Move the Tap 컨트롤
                if (File.Exists(selectedTabFile))
                {
                    // ts.bin is read on every poll and is not deleted in this step. preSelectedTab
                    // keeps it from being acted on twice, so unchanged text only sets
                    // suspendSelecting again.
                    string line = System.IO.File.ReadAllText(selectedTabFile);
                    if (!line.Equals(preSelectedTab))
                    {
                        suspendSelecting = false;

                        // When an existing tab matches, it is selected, recorded in preSelectedTab
                        // and selection is suspended, and the poll ends. The open-new-tab path
                        // below runs only for targets that have no tab.
                        var selected = FindTabForRemoteFocus(line);
                        if (selected != null)
                        {
                            tabControl.SelectedTab = selected;
                            preSelectedTab = line;
                            suspendSelecting = true;
                            return;
                        }

                        // PDF class targets are never opened as ordinary pages. Clearing
                        // preSelectedTab lets the next poll look for the viewer tab again.
                        if (IsPdfClassRemoteFocusTarget(line))
                        {
                            preSelectedTab = "";
                            suspendSelecting = false;
                            PdfClassDebugLog.Write("TABSELECT PDF Class target not found; ordinary URL fallback skipped. target=" + line, null);
                            return;
                        }

                        // A local .pdf or .html target opens only once a copy with the same file
                        // name exists in the cloudplatform folder. Until then the poll returns
                        // with preSelectedTab unchanged, so the check repeats on the next poll.
                        // The extension test is case-sensitive, so a .PDF target skips this wait.
                        if (Path.GetExtension(line).Equals(".pdf") || Path.GetExtension(line).Equals(".html"))
                        {
                            string fileName = Path.GetFileName(line);
                            string fullPath = Path.Combine(cloudplatformPath, fileName);

                            if (!File.Exists(fullPath))
                            {
                                return;
                            }
                        }

                        // Entries equivalent to the target are removed before the target is added,
                        // so openedUrls holds one spelling of it. preSelectedTab is not set here,
                        // so the next poll searches for the new tab and records it if found.
                        var removeOldTabKeys = openedUrls.Where(x => RemoteFocusTargetsEqual(x, line)).ToList();
                        foreach (var oldKey in removeOldTabKeys)
                        {
                            openedUrls.Remove(oldKey);
                        }

                        // 강의 진행 대상 주소는 새 탭으로 열어 선택한다.
                        openedUrls.Add(line);
                        await CreateNewTab(line, "탭", true);
                    }
                    else
                    {
                        suspendSelecting = true;
                    }
                }

            }
            catch (Exception )
            {
            }
            finally
            {
                // Any exception in the steps above ends the poll without a report. This reset
                // still runs, so the next poll is not blocked.
                checkFileAndOpenNewTabsRunning = false;
            }
        }

        /// <summary>
        /// Returns the tab that best matches a focus target. It returns null for blank input, for
        /// no tab control, or when no tab scores any hit. The target is trimmed first, and PDF
        /// class targets return the first tab IsPdfClassTab accepts. Every other tab is scored by
        /// its strongest hit: the class-host title rule (1000), the YouTube id in the tag (950),
        /// the target in the tag (900), an equal candidate (800), and the target in the title
        /// (500).
        /// </summary>
        private TabPage FindTabForRemoteFocus(string target)
        {
            if (string.IsNullOrWhiteSpace(target) || tabControl == null)
                return null;

            target = target.Trim();

            if (IsPdfClassRemoteFocusTarget(target))
            {
                return tabControl.TabPages
                    .Cast<TabPage>()
                    .FirstOrDefault(IsPdfClassTab);
            }

            string targetYoutubeId = ExtractYoutubeId(target);
            string targetKey = NormalizeRemoteFocusKey(target);
            TabPage best = null;
            int bestScore = int.MinValue;

            foreach (TabPage tabPage in tabControl.TabPages)
            {
                string tag = tabPage.Tag?.ToString() ?? "";
                string text = tabPage.Text ?? "";
                int score = int.MinValue;

                if (target.Contains("nct.ontactedu.co.kr", StringComparison.OrdinalIgnoreCase) &&
                    text.Contains("통합학습창", StringComparison.OrdinalIgnoreCase))
                {
                    score = 1000;
                }

                if (!string.IsNullOrWhiteSpace(targetYoutubeId) && tag.Contains(targetYoutubeId, StringComparison.OrdinalIgnoreCase))
                {
                    score = Math.Max(score, 950);
                }

                if (!string.IsNullOrEmpty(tag) && tag.Contains(target, StringComparison.OrdinalIgnoreCase))
                {
                    score = Math.Max(score, 900);
                }

                if (!string.IsNullOrEmpty(text) && text.Contains(target, StringComparison.OrdinalIgnoreCase))
                {
                    score = Math.Max(score, 500);
                }

                foreach (var candidate in GetRemoteFocusCandidates(tabPage))
                {
                    if (RemoteFocusTargetsEqual(candidate, target, targetKey))
                    {
                        score = Math.Max(score, 800);
                        break;
                    }
                }

                // The bonus applies only to a tab that already scored. For example, if two tabs
                // have tags that both contain the target, each scores 900, and the one whose tag
                // also holds 부모 reaches 920 and is chosen.
                if (score > int.MinValue && tag.Contains("부모", StringComparison.OrdinalIgnoreCase))
                {
                    score += 20;
                }

                // The strict comparison keeps the earliest tab among equal top scores.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = tabPage;
                }
            }

            if (bestScore != int.MinValue)
            {
                return best;
            }

            return null;
        }

        /// <summary>
        /// Collects the strings a tab can be matched by: its whole tag, each nonblank '|' part of
        /// the tag, and, when FindWebView2 returns a control, both its CoreWebView2 source and its
        /// Source property. An exception while reading either source skips just that value.
        /// </summary>
        private IEnumerable<string> GetRemoteFocusCandidates(TabPage tabPage)
        {
            var values = new List<string>();
            string rawTag = tabPage.Tag?.ToString() ?? "";
            if (!string.IsNullOrWhiteSpace(rawTag))
            {
                values.Add(rawTag);
                foreach (var part in rawTag.Split('|'))
                {
                    string trimmed = part.Trim();
                    if (!string.IsNullOrWhiteSpace(trimmed))
                    {
                        values.Add(trimmed);
                    }
                }
            }

            var web = FindWebView2(tabPage);
            if (web != null)
            {
                try
                {
                    string coreSource = web.CoreWebView2?.Source;
                    if (!string.IsNullOrWhiteSpace(coreSource))
                    {
                        values.Add(coreSource);
                    }
                }
                catch
                {
                }

                try
                {
                    string directSource = web.Source?.ToString();
                    if (!string.IsNullOrWhiteSpace(directSource))
                    {
                        values.Add(directSource);
                    }
                }
                catch
                {
                }
            }

            return values;
        }

        /// <summary>
        /// This overload normalizes the right-hand value itself. FindTabForRemoteFocus uses the
        /// three-argument form, so the target key is computed once per search rather than once per
        /// candidate.
        /// </summary>
        private bool RemoteFocusTargetsEqual(string left, string right)
        {
            return RemoteFocusTargetsEqual(left, right, NormalizeRemoteFocusKey(right));
        }

        private bool RemoteFocusTargetsEqual(string left, string right, string rightKey)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
                return false;

            if (string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;

            string leftKey = NormalizeRemoteFocusKey(left);
            return !string.IsNullOrWhiteSpace(leftKey) &&
                   !string.IsNullOrWhiteSpace(rightKey) &&
                   string.Equals(leftKey, rightKey, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsPdfClassRemoteFocusTarget(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string trimmed = value.Trim().Trim('"', '\'');

            if (trimmed.StartsWith("pdfclass://", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Contains(PdfClassTabRecordPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return string.Equals(trimmed, "pdfclass", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(trimmed, "pdf class", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(trimmed, "pdf 수업", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(trimmed, PdfClassTabDisplayTitle, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a comparison key so that different spellings of one target agree, and all PDF
        /// class targets share one key. The rest is URL-decoded. file: addresses reduce to file:
        /// plus the lowercased file name. Other values become the lowercased host without www, plus
        /// any non-default port, the path without a trailing slash, and the query without tracking
        /// keys; the scheme is dropped.
        /// </summary>
        private string NormalizeRemoteFocusKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";

            string v = value.Trim().Trim('"', '\'');

            if (IsPdfClassRemoteFocusTarget(v))
            {
                return "pdfclass://viewer";
            }

            if (v.Contains('|'))
            {
                string[] parts = v.Split('|');
                for (int i = parts.Length - 1; i >= 0; i--)
                {
                    string part = parts[i].Trim();
                    if (part.Contains("://", StringComparison.OrdinalIgnoreCase) ||
                        part.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ||
                        part.Contains('.'))
                    {
                        string normalized = NormalizeRemoteFocusKey(part);
                        if (!string.IsNullOrWhiteSpace(normalized))
                        {
                            return normalized;
                        }
                    }
                }
            }

            try { v = WebUtility.UrlDecode(v); } catch { }

            if (v.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var u = new Uri(v);
                    return "file:" + Path.GetFileName(u.LocalPath).ToLowerInvariant();
                }
                catch
                {
                    return "file:" + Path.GetFileName(v).ToLowerInvariant();
                }
            }

            if (!v.Contains("://", StringComparison.OrdinalIgnoreCase))
            {
                if (v.StartsWith("www.", StringComparison.OrdinalIgnoreCase) || (v.Contains('.') && !v.Contains(' ')))
                {
                    v = "https://" + v;
                }
            }

            if (!Uri.TryCreate(v, UriKind.Absolute, out Uri uri))
            {
                return v.TrimEnd('/').ToLowerInvariant();
            }

            string host = uri.Host.ToLowerInvariant();
            if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            {
                host = host.Substring(4);
            }
            int port = uri.IsDefaultPort ? -1 : uri.Port;
            string authority = port > 0 ? $"{host}:{port}" : host;
            string path = Uri.UnescapeDataString(uri.AbsolutePath ?? "");
            path = path.TrimEnd('/');
            if (path == "/") path = "";

            var query = HttpUtility.ParseQueryString(uri.Query ?? "");
            string[] ignoreKeys = { "utm_source", "utm_medium", "utm_campaign", "utm_content", "utm_term", "fbclid", "gclid", "mc_cid", "mc_eid" };
            foreach (var key in ignoreKeys)
            {
                query.Remove(key);
            }

            string queryText = query.ToString();
            return (authority + path + (string.IsNullOrWhiteSpace(queryText) ? "" : "?" + queryText)).ToLowerInvariant();
        }

        /// <summary>
        /// Group key normalization: file name, YouTube id, and normal URL are unified.
        /// </summary>
        private string BuildGroupKey(string url, string normalizedUrl, string youtubeId, string fileOnly)
        {
            if (!string.IsNullOrEmpty(youtubeId))
            {
                return "YT:" + youtubeId;
            }

            if (!string.IsNullOrEmpty(fileOnly))
            {
                return "FILE:" + fileOnly;
            }

            if (url.Contains("nct.ontactedu.co.kr") || url.Contains("hi.goe.go.kr"))
            {
                string joinId = ExtractJoinId(url);
                if (!string.IsNullOrEmpty(joinId))
                    return $"JOIN:{joinId}";
            }

            return "URL:" + normalizedUrl;
        }

        /// <summary>
        /// Extract file name from url normalization
        /// </summary>
        private string NormalizeFileNameFromUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return "";

            try
            {
                var uri = new Uri(url);

                string fileOnly = System.IO.Path.GetFileName(uri.AbsolutePath);

                // 경로가 잘못 들어와서 확장자가 없는 경우는 파일이 아닌 URL로 처리
                if (string.IsNullOrWhiteSpace(fileOnly) || !fileOnly.Contains('.'))
                    return "";

                return fileOnly;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Handle the same page with different tracking parameters as the same
        /// 단, 파일명이 있는 경우는 파일 이름기준 우선
        /// </summary>     
        private string NormalizeUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return "";

            // Check file name
            string fileName = Path.GetFileName(url);

            // Check the file extension.
            string ext = Path.GetExtension(fileName)?.ToLower();

            if (ext == ".html" || ext == ".htm" || ext == ".pdf")
            {
                // It includes Qurey
                // ?a=b & files.HTML vs files.HTML says they are the same
                return Path.GetFileNameWithoutExtension(fileName).ToLower(); // 확장자 제거
            }

            // 2. 파일이 아닌 경우 URL 정규화 처리
            try
            {
                var uri = new Uri(url);
                var query = HttpUtility.ParseQueryString(uri.Query);

                // 무시할 흔한 파라미터
                string[] ignoreKeys = { "utm_source", "utm_medium", "utm_campaign", "utm_content", "utm_term", "fbclid", "gclid", "mc_cid", "mc_eid" };
                foreach (var key in ignoreKeys)
                {
                    query.Remove(key);
                }

                string newQuery = query.ToString();
                newQuery = string.IsNullOrEmpty(newQuery) ? "" : "?" + newQuery;

                string normalized = $"{uri.Scheme}://{uri.Host}{uri.AbsolutePath}{newQuery}";

                // 끝 슬래시 제거
                if (normalized.EndsWith("/") && normalized != uri.Scheme + "://" + uri.Host + "/")
                    normalized = normalized.TrimEnd('/');

                return normalized.ToLower();
            }
            catch
            {
                return url.ToLower().Trim();
            }
        }


        /// <summary>
        /// Returns an 11-character id or null. A string ending in .html whose file name without
        /// extension has 11 characters returns that name. Otherwise a youtu.be path of 11
        /// characters, or a v query value of 11 characters on any host, is used. Null input and
        /// parse errors give null.
        /// </summary>
        private string ExtractYoutubeId(string url)
        {
            try
            {
                //just.html file check
                //to check youtue link when put file in a html 
                if (url.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                {
                    string fileName = Path.GetFileNameWithoutExtension(url);

                    // youtube 11자리 id는 대개 숫자+문자+_ -

                    if (fileName.Length == 11)
                    {
                        return fileName;
                    }
                }
                if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                {
                    // youtu.be/id
                    if (uri.Host.Contains("youtu.be"))
                    {
                        string id = uri.AbsolutePath.Trim('/');
                        if (id.Length == 11) return id;
                    }

                    // normal
                    var query = HttpUtility.ParseQueryString(uri.Query);
                    string videoId = query["v"];
                    if (!string.IsNullOrEmpty(videoId) && videoId.Length == 11) return videoId;
                }
            }
            catch { }
            return null;
        }

        private static string ExtractPdfClassSessionIdFromTabRecord(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            try
            {
                string[] parts = value.Trim().Split('|');
                if (parts.Length >= 2 && string.Equals(parts[0], "PDF_CLASS", StringComparison.OrdinalIgnoreCase))
                {
                    string session = parts[1].Trim();
                    return string.IsNullOrWhiteSpace(session) ? null : session;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Reads the search settings from the current-user registry key. A nonempty searchUrl
        /// passes through VerifyingWebAddresses into searchBoxUrl, and a missing or empty one sets
        /// a fixed default address. Returns true only when searchLock reads 1. A missing key
        /// returns false and leaves searchBoxUrl as it was, and any exception also returns false.
        /// </summary>
        private static bool CheckRegistryKey()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\clfplatform"))
                {
                    if (key != null)
                    {
                        var searchLock = key.GetValue("searchLock");
                        var searchUrl = key.GetValue("searchUrl");

                        if (searchUrl != null && searchUrl.ToString() != "")
                        {
                            searchBoxUrl = Form1.VerifyingWebAddresses(searchUrl.ToString());
                        }

                        if (searchUrl == null || searchUrl.ToString() == null || searchUrl.ToString() == "")
                        {
                            searchBoxUrl = "http://www.naver.com";
                        }

                        return searchLock != null && searchLock.ToString() == "1";
                    }
                }
            }
            catch (Exception) { }
            return false;
        }

        private void ApplyFormCloseGuard()
        {
            try
            {
                if (IsHandleCreated)
                {
                    SetCloseButtonEnabled(Handle, true);
                }
            }
            catch { }
        }

        /// <summary>
        /// The guard is applied here, so it takes effect each time a window handle is created,
        /// including a recreated one.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyFormCloseGuard();
        }

        /// <summary>
        /// Intercepts both close paths before default handling: the WM_CLOSE message and the close
        /// command from the system menu or title bar. Win32 uses the low four bits of that
        /// command's wParam internally, hence the 0xFFF0 mask. When class end is requested,
        /// auxiliary windows are closed and the message goes on to close the form. Otherwise the
        /// window is minimized and the message is dropped. All other messages pass through.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            const int WM_CLOSE = 0x0010;
            const int WM_SYSCOMMAND = 0x0112;
            const int SC_CLOSE = 0xF060;

            if (m.Msg == WM_CLOSE)
            {
                if (IsTeacherClassEndRequested())
                {
                    CloseAuxiliaryWindowsForTeacherClassEnd();
                    base.WndProc(ref m);
                }
                else
                {
                    FoldInsteadOfClose();
                }
                return;
            }

            if (m.Msg == WM_SYSCOMMAND && (m.WParam.ToInt64() & 0xFFF0) == SC_CLOSE)
            {
                if (IsTeacherClassEndRequested())
                {
                    CloseAuxiliaryWindowsForTeacherClassEnd();
                    base.WndProc(ref m);
                }
                else
                {
                    FoldInsteadOfClose();
                }
                return;
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Class end counts as requested when clfend reads 1 or inClass reads 0. A missing key or
        /// value converts to an empty string and yields false, as does any registry error.
        /// </summary>
        private bool IsTeacherClassEndRequested()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\clfplatform"))
                {
                    string clfend = Convert.ToString(key?.GetValue("clfend"));
                    string inClass = Convert.ToString(key?.GetValue("inClass"));
                    return string.Equals(clfend, "1", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(inClass, "0", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }


        private void CloseAuxiliaryWindowsForTeacherClassEnd()
        {
            try
            {
                // The flag is set on the UI thread, after marshalling, so the marshalled call
                // runs; later calls return early.
                if (_teacherClassEndShutdownStarted)
                {
                    return;
                }

                if (InvokeRequired)
                {
                    try
                    {
                        BeginInvoke(new Action(CloseAuxiliaryWindowsForTeacherClassEnd));
                    }
                    catch { }
                    return;
                }

                _teacherClassEndShutdownStarted = true;

                // The tracked annotation editor is force-closed first and its reference cleared.
                // The owned-form list is copied to an array because closing forms changes
                // OwnedForms during the loop. Each form has its own try, so one failure does not
                // stop the rest.
                if (_activePdfAnnotationEditor != null && !_activePdfAnnotationEditor.IsDisposed)
                {
                    try
                    {
                        _activePdfAnnotationEditor.ForceCloseFromClassEnd();
                    }
                    catch { }
                    _activePdfAnnotationEditor = null;
                }

                var ownedForms = OwnedForms.Cast<Form>().ToArray();
                foreach (var ownedForm in ownedForms)
                {
                    try
                    {
                        if (ownedForm == null || ownedForm.IsDisposed)
                            continue;

                        // Annotation windows use their class-end close path instead of Close, as
                        // the tracked editor did above.
                        var annotationForm = ownedForm as PdfAnnotationForm;
                        if (annotationForm != null)
                        {
                            annotationForm.ForceCloseFromClassEnd();
                            continue;
                        }

                        ownedForm.Close();
                    }
                    catch
                    {
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Marshals itself to the UI thread when needed, then calls the message helper and
        /// minimizes the window if it is not already minimized. Errors are swallowed, so a close
        /// attempt does not raise an exception from here.
        /// </summary>
        private void FoldInsteadOfClose()
        {
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(FoldInsteadOfClose));
                    return;
                }

                ShowCannotCloseAndFoldMessage();

                if (WindowState != FormWindowState.Minimized)
                {
                    WindowState = FormWindowState.Minimized;
                }
            }
            catch { }
        }

        private void ShowCannotCloseAndFoldMessage()
        {
            try
            {
                if (_closeGuardMessageShowing)
                {
                    return;
                }

                _closeGuardMessageShowing = true;
                try
                {
                }
                finally
                {
                    _closeGuardMessageShowing = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Decides how the form may close. A Windows shutdown, or any close once shutdown is set,
        /// passes straight through. A user or Task Manager close without class end is cancelled and
        /// the window minimized. A class in progress with clfikey 1 is cancelled silently. Every
        /// other close is also cancelled, and the handler itself ends the process after cleanup
        /// with Environment.Exit.
        /// </summary>
        private async void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.WindowsShutDown || shutdown) return;

            if (IsTeacherClassEndRequested())
            {
                CloseAuxiliaryWindowsForTeacherClassEnd();
            }

            if (e.CloseReason == CloseReason.UserClosing ||
                e.CloseReason == CloseReason.TaskManagerClosing)
            {
                if (!IsTeacherClassEndRequested())
                {
                    e.Cancel = true;
                    shutdownCancel = true;
                    FoldInsteadOfClose();
                    return;
                }
            }

            try
            {
                using RegistryKey clfKey = Registry.CurrentUser.CreateSubKey(@"Software\clfplatform");
                string inClass = Convert.ToString(clfKey.GetValue("inClass"));
                string clfikey = Convert.ToString(clfKey.GetValue("clfikey"));
                if (inClass == "1" && clfikey == "1" && !IsTeacherClassEndRequested())
                {
                    e.Cancel = true;
                    shutdownCancel = false;
                    return;
                }

            }
            catch {}

            string clfend;
            using (RegistryKey clfKey = Registry.CurrentUser.CreateSubKey(@"Software\clfplatform"))
                clfend = Convert.ToString(clfKey.GetValue("clfend"));

            // Cancel must be set before the first await. This async void handler returns to
            // WinForms at that await, and the close decision is read then, so assignments made
            // after it have no effect.
            e.Cancel = true;
            shutdownCancel = true;
            // Without clfend set, the user must confirm that unsaved work will be lost, and
            // answering No keeps the window open.
            if (clfend != "1")
            {

                    DialogResult dialogResult = MessageBox.Show(this, "작업중이던 내용이 사라집니다.\r정말 종료하시겠습니까? ", Program.programName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (dialogResult == DialogResult.No)
                    {
                        e.Cancel = true;
                        shutdownCancel = true;
                        return;
                    }
                    else
                    {
                        try
                        {
                            this.Hide();
                            await StopAllWebViewVideosAsync();

                            // shutdown is set before the later awaits. A FormClosing raised again
                            // during cleanup then returns at the first check instead of prompting
                            // once more.
                            shutdown = true;

                            // A txt_pid of zero makes cloud_txt_pid the process to kill. In both
                            // branches the xmlWrite calls run first, according to checkhomeworkOk
                            // and lanrotoClickOk.
                            if (txt_pid == 0)
                            {
                                if (Form1.checkhomeworkOk)
                                {
                                    new xmlWrite().xmlb1_1Edit();
                                }

                                if (Form1.lanrotoClickOk)
                                {
                                    new xmlWrite().xmlHomework("", "");
                                }

                                await KillProcess(cloud_txt_pid);
                            }
                            else
                            {
                                if (Form1.checkhomeworkOk)
                                {
                                    new xmlWrite().xmlb1_1Edit();
                                }

                                if (Form1.lanrotoClickOk)
                                {
                                    new xmlWrite().xmlHomework("", "");
                                }

                                await KillProcess(txt_pid);
                            }
                        }
                        catch (Exception )
                        {
                            throw;
                        }
                    }
            }
            this.Hide();
            await StopAllWebViewVideosAsync();
            await KillProcess(txt_pid);

            // The sample-file folder on the desktop, named after the program, is deleted with
            // everything in it when it exists.
            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string sampleFolderPath = Path.Combine(desktopPath, Program.programName + " 예제파일");

            if (Directory.Exists(sampleFolderPath))
            {
                Directory.Delete(sampleFolderPath, true);  // recursive = true
            }

            await endReg();

            // Each WebView2 that has a CoreWebView2 is asked to suspend. Errors are ignored, so
            // shutdown continues.
            try
            {
                if (webView21?.CoreWebView2 != null)
                {
                    await webView21.CoreWebView2.TrySuspendAsync();
                }
                if (webView22?.CoreWebView2 != null)
                {
                    await webView22.CoreWebView2.TrySuspendAsync();
                }
                if (webView23?.CoreWebView2 != null)
                {
                    await webView23.CoreWebView2.TrySuspendAsync();
                }
            }
            catch { }

            this.Hide();


            //make frozen
            await Task.Delay(420000);

            // This step runs after a 420000 ms wait, which is seven minutes with the window
            // hidden, and then the process exits with code 0.
            await Kill_webview_cache();
            Environment.Exit(0);

        }
    }
}
