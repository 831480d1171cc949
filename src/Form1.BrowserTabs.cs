/*
 * Creates and tracks the form's browser tabs, each backed by a WebView2. It wraps local PDFs in a
 * toolbar that offers annotation and zoom, opens a single annotation editor, and hands a finished
 * PDF path to another local program over a named pipe. CreateNewTab holds a gate, reuses an
 * equivalent open tab if one exists, and otherwise calls CreateNewTabCore. That method records the
 * address in openedUrls and in the t.bin file under the user's cloudplatform folder, then builds
 * the tab, names it, tags it and may select it. The calls share form state: openedUrls, tabNumber,
 * isFirstRun, lastSelectedTabTag, lastpage, temphomepage and _activePdfAnnotationEditor.
 */
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;
using Microsoft.VisualBasic.FileIO;
using HtmlAgilityPack;
using WinFormsApp17;
using renraNor;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Web;
using System.Collections.Concurrent;
using System.Security.Claims;
using System.IO.Pipes;

using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf.IO;
using PdfSharpCore.Utils;
using PdfSharpCore.Pdf;
namespace renraNor
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Opens a URL in a tab, or switches to a tab already showing the same target, so that
        /// repeated requests for one address give a single tab.
        /// </summary>
        private async Task CreateNewTab(string url, string tagInfo, bool selectNewTab)
        {
            // Only one call at a time passes the lookup and the creation step, so two concurrent
            // requests for the same URL can't both miss FindEquivalentOpenTab and each build a
            // tab.
            await createNewTabGate.WaitAsync();
            try
            {
                // 같은 주소(같은 PDF 위치·URL)면 새 탭을 만들지 않고 기존 탭으로만 이동
                TabPage existingTab = FindEquivalentOpenTab(url);
                if (existingTab != null)
                {
                    // 현재 선택된 탭이 PDF 수업 탭이면 그 탭에 머무르도록 한다.
                    bool keepPdfClassTab = tabControl.SelectedTab != null && IsPdfClassTab(tabControl.SelectedTab);
                    // When the user is on a PDF class tab, the focus stays there even if
                    // selectNewTab asks for a switch; the existing tab is then only left in place.
                    if (selectNewTab && !keepPdfClassTab)
                    {
                        tabControl.SelectedTab = existingTab;
                        lastSelectedTabTag = existingTab.Tag?.ToString() ?? "";
                        lastpage = url;
                    }
                    // An equivalent tab ends the call in every case, selected or not, so no second
                    // WebView is created and openedUrls and t.bin are left untouched.
                    return;
                }

                await CreateNewTabCore(url, tagInfo, selectNewTab);
            }
            finally
            {
                // Released in finally so that an exception in the lookup or in CreateNewTabCore
                // can't leave the gate held and block every later tab request.
                createNewTabGate.Release();
            }
        }

        /// <summary>
        /// Records the URL as opened, in memory and in t.bin, and then builds the WebView tab.
        /// Bookkeeping failures are swallowed so that the tab is still created with whatever url
        /// holds at that point.
        /// </summary>
        private async Task CreateNewTabCore(string url, string tagInfo, bool selectNewTab)
        {
            // tagInfo에 "부모"와 cloudplatform 경로의 html이 포함된 경우 탭 생성을 건너뜀
            if (tagInfo != null)
            {
                // All three substrings must appear somewhere in tagInfo, in ordinal case-sensitive
                // matching; the "부모" marker alone is not enough to skip the tab.
                bool isLocalClassHtml = tagInfo.Contains("부모") &&
                    (tagInfo.Contains("cloudplatform") &&
                     (tagInfo.Contains("html")));

                if (isLocalClassHtml)
                {
                    // tagInfo 예: "행동관찰일지, 중, 부모|file:///C:/Users//cloudplatform/55454545.html"
                    // 이 경우는 새 탭을 만들지 않음
                    return;
                }
            }

            // 예외 처리
            try
            {
                // 중복탭 방지(openedUrls)용 키 구성

                bool isHtmlOrPdf = false;
                // openedKey is the value written to t.bin and used for duplicate checks; each
                // branch below decides whether it stays the raw URL or shrinks to a file name.
                string openedKey = url;

                string userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string baseDirectory = Path.Combine(userProfilePath, "cloudplatform");
                string fileName = Path.GetFileName(url);
                // A value with no forward slash counts as a bare file name, e.g. "lesson.pdf"; it
                // is then looked up inside the user's cloudplatform folder rather than used as a
                // path.
                bool isAtRoot = !url.Contains("/");
                if ((fileName.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ||
                     fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) && isAtRoot)
                {
                    string localPath = Path.Combine(baseDirectory, fileName);
                    url = HttpUtility.UrlDecode(new Uri(localPath).AbsoluteUri);
                    // Records openedKey, the original url, as the t.bin record below does: the
                    // full local path never matches a t.bin line, so the sync dropped it and
                    // opened the file again on every change of t.bin.
                    openedUrls.Add(openedKey);
                    isHtmlOrPdf = true;
                }
                else if (Path.GetExtension(url).Equals(".html") ||
                         Path.GetExtension(url).Equals(".pdf"))
                {
                    // For a URL or path that ends in exactly ".html" or ".pdf" (the check is
                    // case-sensitive), only the file name serves as the key. The same document
                    // reached by different paths therefore counts as one.
                    openedKey = Path.GetFileName(url);
                    url = HttpUtility.UrlDecode(url);
                    openedUrls.Add(openedKey);
                    isHtmlOrPdf = true;
                }
                else
                {
                    // /join/<joinId> 및 /invite_link/<joinId>는 joinId만으로 중복 여부 판단
                    if (url.Contains("hi.goe.go.kr"))
                    {
                        if (url.Contains("join") || url.Contains("invite_link"))
                        {
                            // The join id alone decides duplication, so "/join/abc" and
                            // "/invite_link/abc" are the same session even when the rest of the
                            // URL differs.
                            var joinId = ExtractJoinId(url);
                            if (!string.IsNullOrEmpty(joinId))
                            {
                                // An empty joinId skips this check, and the URL falls through to
                                // be added as an ordinary address.
                                var existsByJoinId = openedUrls.Any(x =>
                                    x.EndsWith($"/{joinId}", StringComparison.OrdinalIgnoreCase) ||
                                    x.Contains($"join/{joinId}", StringComparison.OrdinalIgnoreCase) ||
                                    x.Contains($"invite_link/{joinId}", StringComparison.OrdinalIgnoreCase));

                                if (existsByJoinId)
                                {
                                    // 이미 같은 링크가 열려 있음: 새 탭 생성하지 않음
                                    return;
                                }
                            }
                        }
                    }

                    // 그 외는 openedUrls에 원 URL을 추가
                    openedUrls.Add(url);
                }


                //한 줄씩 읽어올 변수
                string path = Path.Combine(baseDirectory, "t.bin");

                // 파일 접근 시도 횟수
                int attempts = 1;
                // t.bin may be held by another process, so each read or write is retried up to 10
                // times with 100 ms pauses before the record is given up silently.
                const int maxAttempts = 10;



                if (File.Exists(path))
                {
                    // 반복문
                    while (attempts <= maxAttempts)
                    {
                        try
                        {
                            // 파일 읽기
                            var lines = File.ReadAllLines(path).Select(line => line.Trim()).ToList();

                            // File keys are compared exactly against trimmed lines, so
                            // "lesson.pdf" is appended only once however many times it is opened.
                            if (isHtmlOrPdf)
                            {
                                // html/pdf 파일인경우 파일명만 저장
                                if (!lines.Contains(openedKey))
                                {
                                    lines.Add(openedKey);
                                    File.WriteAllLines(path, lines);
                                }
                            }
                            else
                            {
                                // Web addresses go through RemoteFocusTargetsEqual, not plain
                                // equality, and lines carrying the PDF class tab prefix are
                                // ignored for this comparison. A URL is appended only when no
                                // other line names the same target.
                                if (!lines.Any(line =>
                                        !line.StartsWith(PdfClassTabRecordPrefix, StringComparison.OrdinalIgnoreCase) &&
                                        RemoteFocusTargetsEqual(line, url)))
                                {
                                    lines.Add(url);
                                    File.WriteAllLines(path, lines);
                                }
                            }




                            // 성공하면 루프 종료
                            break;
                        }
                        catch (Exception ex)
                        {
                            // On the tenth failure the error goes only to the console; the loop
                            // then ends and the tab is still created without a record in t.bin.
                            attempts++;
                            if (attempts > maxAttempts)
                            {
                                Console.WriteLine("파일에 접근하는 데 문제가 발생했습니다. " + ex.Message);
                            }

                            // 재시도 대기 (선택 사항)
                            System.Threading.Thread.Sleep(100); // 100ms 대기
                        }
                    }

                }
                else
                {
                    // With no t.bin yet, the file is created holding just this one entry, and no
                    // trailing newline is written.
                    attempts = 1;

                    // 반복문
                    while (attempts <= maxAttempts)
                    {
                        try
                        {
                            // 파일에 한 줄에 하나의 URL만 저장
                            if (isHtmlOrPdf)
                            {
                                File.WriteAllText(path, openedKey); // html/pdf 파일인경우 파일명만 저장
                            }
                            else
                            {
                                File.WriteAllText(path, url);
                            }
                            // 성공하면 루프 종료
                            break;
                        }
                        catch (Exception ex)
                        {
                            // The pause below runs only after a failed write, because a successful
                            // write leaves the loop through break before reaching it.
                            attempts++;
                        }

                        // 재시도 대기 (선택 사항)
                        System.Threading.Thread.Sleep(100); // 100ms 대기
                    }



                }

                // Everything after "pinNumber=" to the end of the string is taken, so
                // "...?pinNumber=1234&x=1" yields "1234&x=1".
                if (url.Contains("raporapo") && url.Contains("pinNumber"))
                {
                    int pinNumberIndex = url.IndexOf("pinNumber=");
                    pinNumber = url.Substring(pinNumberIndex + "pinNumber=".Length);
                }


            }
            catch
            {

            }
            try
            {
                // A snapshot of the WebView2 helper process ids is taken before this WebView
                // starts. Ids that appear after initialization can then be linked to the new tab.
                var beforePids = Process.GetProcessesByName("msedgewebview2").Select(p => (uint)p.Id).ToHashSet();
                WebView2 webView = new WebView2() { Dock = DockStyle.Fill };
                // The WebView is initialized and navigated before the TabPage exists, so the tab
                // appears only once its browser core is ready.
                await InitializeTabWebViewAsync(webView, url, 0);





                // Placeholder title; the padding spaces give the tab header some width until the
                // page title is known.
                TabPage newTab = new TabPage("여는 중...         ");



                // PDF 로컬 파일이면 작성 버튼 포함 전용 뷰어 호스트로 만들기 (다른 사이트/일반 파일은 영향 없음)
                string localPdfPath = ResolveLocalPdfPath(url);
                // Only a URL that resolves to an existing local PDF gets the toolbar host; web
                // pages and other files keep the bare WebView.
                if (!string.IsNullOrWhiteSpace(localPdfPath))
                {
                    newTab.Controls.Add(CreatePdfViewerHost(webView, localPdfPath));
                }
                else
                {
                    newTab.Controls.Add(webView);
                }


                // The counter wraps to 0 instead of overflowing, so tab names run tab_0, tab_1, …
                // and begin again after int.MaxValue.
                if (tabNumber == int.MaxValue)
                {
                    tabNumber = 0;
                }
                else
                {
                    tabNumber++;
                }

                newTab.Name = $"tab_{tabNumber}";
                // Every msedgewebview2 process that appeared since the snapshot is recorded under
                // this tab's name, including any that another WebView started during the same
                // interval.
                WebViewProcessTracker.Add(newTab.Name, Process.GetProcessesByName("msedgewebview2").Select(p => (uint)p.Id).Where(pid => !beforePids.Contains(pid)));




                // 탭 태그 설정
                if (isFirstRun)
                {
                    // The first tab created in the run is marked as the main parent tab, whatever
                    // tagInfo says.
                    isFirstRun = false;
                    newTab.Tag = "메인탭|부모|" + url;
                }
                else
                {
                    // Tag formats: "탭" gives "부모|<url>"; a tagInfo of "A, 부모|B" loses its "부모|"
                    // and becomes "A, B|<url>"; any other tagInfo is joined directly to the url
                    // with no separator.
                    if (tagInfo == "탭")
                    {
                        newTab.Tag = "부모|" + url;
                    }
                    else if (tagInfo.Contains("부모|"))
                    {
                        newTab.Tag = tagInfo.Replace("부모|", "") + "|" + url;
                    }
                    else
                    {
                        newTab.Tag = tagInfo + url;
                    }
                }

                // The tab is added but selected only on request, so a background open leaves the
                // user's current tab and lastpage unchanged.
                tabControl.TabPages.Add(newTab);

                if (selectNewTab)
                {
                    tabControl.SelectedTab = newTab;
                    lastSelectedTabTag = newTab.Tag.ToString();
                    lastpage = url;
                }


                // Resets the address-box click flag after a tab opens; both creation methods in
                // this file clear it the same way.
                isUrlTextBoxClicked = false;



                try
                {
                    // For a teacher, the first and only tab takes conInternet as the temporary
                    // home page and any later tab takes newhomepage.
                    if (isTeacher)
                    {
                        if (tabControl.TabCount == 1)
                        {
                            temphomepage = this.conInternet;
                        }
                        else
                        {
                            temphomepage = newhomepage;
                        }
                    }
                }
                catch
                {

                }

            }
            catch
            {

            }
        }



        /// <summary>
        /// Depth-first search in the order of the Controls collections. It returns the first
        /// WebView2 found under parent, or null when none exists, for example inside a PDF host
        /// panel.
        /// </summary>
        private Microsoft.Web.WebView2.WinForms.WebView2 FindWebView2(Control parent)
        {
            foreach (Control ctrl in parent.Controls)
            {
                var wv2 = ctrl as Microsoft.Web.WebView2.WinForms.WebView2;
                if (wv2 != null)
                    return wv2;

                // 재귀 탐색
                var found = FindWebView2(ctrl);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// 로컬 PDF면 전체 경로를 반환하고, 아니면 null을 반환합니다.
        /// </summary>
        private string ResolveLocalPdfPath(string urlOrPath)
        {
            // Returns null for blank input and for any text that lacks ".pdf". Any exception also
            // gives null, so callers only need a null or empty check.
            if (string.IsNullOrWhiteSpace(urlOrPath)) return null;
            try
            {
                string decoded = HttpUtility.UrlDecode(urlOrPath.Trim());
                if (!decoded.Contains(".pdf", StringComparison.OrdinalIgnoreCase)) return null;

                if (Uri.TryCreate(decoded, UriKind.Absolute, out Uri uri) && uri.IsFile)
                {
                    string local = uri.LocalPath;
                    return File.Exists(local) && local.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                        ? local
                        : null;
                }

                // A plain existing path such as "C:\x\a.pdf" is returned as given.
                if (File.Exists(decoded) && decoded.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    return decoded;

                var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var baseDir = Path.Combine(userProfile, "cloudplatform");
                var fileName = Path.GetFileName(decoded.Replace('/', '\\'));
                if (!string.IsNullOrWhiteSpace(fileName) &&
                    fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    var joined = Path.Combine(baseDir, fileName);
                    if (File.Exists(joined))
                        return joined;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// PDF 전용 뷰어 Host(Panel): 상단 [작성하기] 버튼 + 하단 PDF WebView2
        /// </summary>
        private Control CreatePdfViewerHost(Microsoft.Web.WebView2.WinForms.WebView2 webView, string pdfPath)
        {
            // The host fills the tab, with a 42-pixel toolbar docked on top and the WebView
            // filling the rest; the toolbar holds the annotate button, the file name and the zoom
            // controls.
            var host = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White
            };

            var panelTop = new Panel
            {
                Dock = DockStyle.Top,
                Height = 42,
                BackColor = Color.FromArgb(248, 249, 251),
                Padding = new Padding(8, 6, 8, 6)
            };

            var btnAnnotate = new Button
            {
                Text = "작성하기",
                Width = 122,
                Height = 30,
                Dock = DockStyle.Left,
                BackColor = Color.FromArgb(64, 109, 230),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(defaultFont, 9f, FontStyle.Bold),
                Tag = pdfPath
            };
            btnAnnotate.FlatAppearance.BorderSize = 0;
            // The handler captures pdfPath directly, so changing the button's Tag later does not
            // change which file it opens.
            btnAnnotate.Click += (object _, EventArgs _) =>
            {
                OpenPdfAnnotationEditor(pdfPath);
            };

            var lblPath = new Label
            {
                Text = "  " + Path.GetFileName(pdfPath),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                ForeColor = Color.FromArgb(40, 40, 40)
            };
            // 190 pixels fit the four zoom controls (38 + 58 + 38 + 50 = 184) plus the 4-pixel
            // left padding.
            var zoomPanel = new Panel
            {
                Dock = DockStyle.Right,
                Width = 190,
                BackColor = Color.Transparent,
                Padding = new Padding(4, 0, 0, 0)
            };

            var zoomOut = new Button
            {
                Text = "−",
                Width = 38,
                Height = 30,
                Dock = DockStyle.Left,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(defaultFont, 10f, FontStyle.Bold)
            };

            var zoomLabel = new Label
            {
                Text = "100%",
                Width = 58,
                Height = 30,
                Dock = DockStyle.Left,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(defaultFont, 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(50, 50, 50),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };

            var zoomIn = new Button
            {
                Text = "+",
                Width = 38,
                Height = 30,
                Dock = DockStyle.Left,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(defaultFont, 10f, FontStyle.Bold)
            };

            var reset = new Button
            {
                Text = "맞춤",
                Width = 50,
                Height = 30,
                Dock = DockStyle.Left,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(defaultFont, 8f, FontStyle.Bold)
            };

            zoomOut.FlatAppearance.BorderColor = Color.FromArgb(210, 214, 220);
            zoomIn.FlatAppearance.BorderColor = Color.FromArgb(210, 214, 220);
            reset.FlatAppearance.BorderColor = Color.FromArgb(210, 214, 220);

            // Each zoom action gets the same WebView and label, so the percentage shown stays tied
            // to this tab's viewer.
            zoomOut.Click += (object _, EventArgs _) => ZoomOutPdf(webView, zoomLabel);
            zoomIn.Click += (object _, EventArgs _) => ZoomInPdf(webView, zoomLabel);
            reset.Click += (object _, EventArgs _) => ZoomResetPdf(webView, zoomLabel);

            // Left-docked siblings are laid out from the last added, so on screen the order from
            // left to right is −, percentage, +, 맞춤.
            zoomPanel.Controls.Add(reset);
            zoomPanel.Controls.Add(zoomIn);
            zoomPanel.Controls.Add(zoomLabel);
            zoomPanel.Controls.Add(zoomOut);

            // The label is added first, so the right-docked zoom panel and the left-docked button
            // take their edges before the label fills the space left between them.
            panelTop.Controls.Add(lblPath);
            panelTop.Controls.Add(zoomPanel);
            panelTop.Controls.Add(btnAnnotate);

            // Docked again to Fill in case the caller changed it, since the WebView must take the
            // area below the toolbar.
            webView.Dock = DockStyle.Fill;
            host.Controls.Add(webView);
            // 상단 패널이 먼저 도킹되도록 마지막에 추가
            host.Controls.Add(panelTop);

            return host;
        }



        /// <summary>
        /// PDF 북 오픈 후 selectNewTab가 false면 PDF 호스트가 생성되지 않음 → 이미 열린 탭에만 버튼을 붙인다.
        /// </summary>
        private void EnsureBookPdfEditButton()
        {
            try
            {
                // conPdf is resolved the usual way first; if that fails, its file name alone is
                // tried in cloudplatform, and here without requiring a ".pdf" ending.
                string pdfPath = ResolveLocalPdfPath(conPdf);
                if (string.IsNullOrWhiteSpace(pdfPath) && !string.IsNullOrWhiteSpace(conPdf))
                {
                    try
                    {
                        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                        string baseDir = Path.Combine(userProfile, "cloudplatform");
                        string joined = Path.Combine(baseDir, Path.GetFileName(conPdf));
                        if (File.Exists(joined)) pdfPath = joined;
                    }
                    catch { }
                }
                if (string.IsNullOrWhiteSpace(pdfPath)) return;

                // The toolbar can only be attached when webView22 sits directly inside a Panel;
                // otherwise nothing is done.
                if (webView22.Parent is not Panel currentPanel) return;

                // Only direct children named panelPdfAnnotationBook are matched, and the first is
                // kept; repeated calls reuse it instead of stacking toolbars.
                var existingBookPanels = currentPanel.Controls.Find("panelPdfAnnotationBook", false);
                if (existingBookPanels.Length > 0)
                {
                    Control keeper = existingBookPanels[0];
                    // Extra toolbars are removed from the last index down to 1, so removal doesn't
                    // shift the indexes still to be visited, and each is disposed to free its
                    // handles.
                    for (int i = existingBookPanels.Length - 1; i >= 1; i--)
                    {
                        Control extra = existingBookPanels[i];
                        currentPanel.Controls.Remove(extra);
                        extra.Dispose();
                    }

                    var btnInKeeper = keeper.Controls.Find("btnPdfAnnotationBook", true).OfType<Button>().FirstOrDefault();
                    // The kept toolbar is pointed at the current PDF through its button tag and
                    // label; the click handler opens the PDF in the tag.
                    if (btnInKeeper != null) btnInKeeper.Tag = pdfPath;
                    // Only a Label that is a direct child of the kept toolbar is renamed, while
                    // the button was searched at any depth.
                    var lb = keeper.Controls.OfType<Label>().FirstOrDefault();
                    if (lb != null) lb.Text = "  " + Path.GetFileName(pdfPath);
                    keeper.BringToFront();
                    return;
                }

                // A named button can exist at any depth without its named panel; in that case it
                // is retargeted and its parent is brought forward, and no new toolbar is built.
                var existingInner = currentPanel.Controls.Find("btnPdfAnnotationBook", searchAllChildren: true);
                if (existingInner.Length > 0 && existingInner[0].Parent is Control existingToolbar)
                {
                    existingInner[0].Tag = pdfPath;
                    existingToolbar.BringToFront();
                    return;
                }

                var panelTop = new Panel
                {
                    Name = "panelPdfAnnotationBook",
                    Dock = DockStyle.Top,
                    Height = 42,
                    BackColor = Color.FromArgb(248, 249, 251),
                    Padding = new Padding(8, 6, 8, 6)
                };

                var btnAnnotate = new Button
                {
                    Name = "btnPdfAnnotationBook",
                    Text = "작성하기",
                    Width = 122,
                    Height = 30,
                    Dock = DockStyle.Left,
                    BackColor = Color.FromArgb(64, 109, 230),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font(defaultFont, 9f, FontStyle.Bold),
                    Tag = pdfPath
                };
                btnAnnotate.FlatAppearance.BorderSize = 0;
                // The click reads Tag at click time, unlike the host in CreatePdfViewerHost, so
                // the retagging above changes which PDF opens.
                btnAnnotate.Click += (object _, EventArgs _) => OpenPdfAnnotationEditor((string)btnAnnotate.Tag);

                var lblPath = new Label
                {
                    Text = "  " + Path.GetFileName(pdfPath),
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    AutoEllipsis = true,
                    ForeColor = Color.FromArgb(40, 40, 40)
                };

                panelTop.Controls.Add(lblPath);
                panelTop.Controls.Add(btnAnnotate);
                // Added to webView22's parent panel and moved to the front of its z-order there.
                currentPanel.Controls.Add(panelTop);
                panelTop.BringToFront();
            }
            catch { }
        }

        /// <summary>
        /// PDF 편집창을 엽니다. 이미 열려 있으면 기존 창을 앞으로 가져옵니다.
        /// </summary>
        private void OpenPdfAnnotationEditor(string pdfPath)
        {
            try
            {
                // A missing file only raises a notification at the form's location; no dialog or
                // editor opens.
                if (!File.Exists(pdfPath))
                {
                    NotificationForm.ShowNotification("PDF 파일을 찾을 수 없습니다.", this.Location);
                    return;
                }

                // At most one editor lives at a time: a live one is restored if it was minimized,
                // brought forward, and the user is told it is already open.
                if (_activePdfAnnotationEditor != null && !_activePdfAnnotationEditor.IsDisposed)
                {
                    if (_activePdfAnnotationEditor.WindowState == FormWindowState.Minimized)
                    {
                        _activePdfAnnotationEditor.WindowState = FormWindowState.Maximized;
                    }

                    _activePdfAnnotationEditor.Activate();
                    _activePdfAnnotationEditor.BringToFront();
                    NotificationForm.ShowNotification("PDF 편집창이 이미 열려 있습니다.", this.Location);
                    return;
                }

                string fileName = Path.GetFileName(pdfPath);
                // The user must confirm with Yes; any other answer returns before any folder is
                // created or an editor is built.
                DialogResult answer = MessageBox.Show(this,
                    "PDF 편집창을 열까요?" + fileName,
                    "PDF 편집",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (answer != DialogResult.Yes)
                {
                    return;
                }

                string defaultSaveDir = GetDefaultSendDirForPdfAnnotation();
                string studentFileNamePart = BuildPdfAnnotationStudentFileNamePart();

                // OpenPdfTeacherSendForm is passed as the editor's send callback, so its
                // exceptions on a missing file, a failed connection or an error reply reach the
                // editor.
                var editor = new PdfAnnotationForm(
                    pdfPath,
                    studentFileNamePart,
                    defaultSaveDir,
                    OpenPdfTeacherSendForm);

                _activePdfAnnotationEditor = editor;
                // The field is cleared only if it still points to this editor, so a closing editor
                // can't erase a reference to a newer one.
                editor.FormClosed += (_, _) =>
                {
                    if (ReferenceEquals(_activePdfAnnotationEditor, editor))
                    {
                        _activePdfAnnotationEditor = null;
                    }
                };
                editor.Show(this);
            }
            catch (Exception ex)
            {
                // Any failure while building or showing the editor also clears the field, so the
                // next attempt doesn't find a half-made editor.
                _activePdfAnnotationEditor = null;
                MessageBox.Show(this, "PDF 편집창을 열 수 없습니다." + ex.Message, "PDF 편집", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Client_student의 제출창에 PDF 경로만 전달한다.
        /// Form1은 개별 전송 UI를 그리지 않고 로컬 IPC로 제출창 요청만 보낸다.
        /// </summary>
        private void OpenPdfTeacherSendForm(string filePath)
        {
            // Throws instead of returning a result, so the calling editor learns of each failure
            // through an exception.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                throw new FileNotFoundException("제출할 PDF 파일을 확인할 수 없습니다.", filePath);
            }

            using NamedPipeClientStream pipe = new NamedPipeClientStream(
                ".",
                "AIClass.TeacherSend.ClientStudent",
                PipeDirection.InOut,
                PipeOptions.None);

            try
            {
                // Waits at most 3000 ms for the server end of the pipe; a timeout is rethrown as
                // InvalidOperationException with a message telling the user to start the student
                // program.
                pipe.Connect(timeout: 3000);
            }
            catch (TimeoutException)
            {
                throw new InvalidOperationException(
                    "학생 프로그램의 파일 전송 기능에 연결하지 못했습니다. Client_student가 실행 중인지 확인하세요.");
            }

            using StreamReader reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
            using StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true)
            {
                AutoFlush = true
            };

            // The protocol is one request line and one reply line. The path is sent as Base64 of
            // its UTF-8 bytes so that no character in it can break the line. AutoFlush sends it
            // before ReadLine blocks, and the writer emits no byte-order mark.
            writer.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(filePath)));
            // The reader, the writer and then the pipe are disposed in reverse order of
            // declaration; leaveOpen keeps the first two from closing the pipe early.
            string response = reader.ReadLine();

            if (string.IsNullOrWhiteSpace(response))
            {
                throw new InvalidOperationException("학생 프로그램에서 전송창 실행 결과를 받지 못했습니다.");
            }

            // "ERR|text" raises an exception with just the text after the prefix; only a reply
            // starting with "OK|" counts as success, and anything else, including an empty reply,
            // raises an exception.
            if (response.StartsWith("ERR|", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(response.Substring("ERR|".Length));
            }

            if (!response.StartsWith("OK|", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("알 수 없는 전송창 응답입니다: " + response);
            }
        }

        /// <summary>
        /// 파일 표시명에 쓸 번호-이름 형태의 학생 구분값을 만든다.
        /// </summary>
        private string BuildPdfAnnotationStudentFileNamePart()
        {
            string number = CheckUserInfo("number");
            string name = CheckUserInfo("name");

            number = (number ?? "").Trim();
            name = (name ?? "").Trim();

            // Null or whitespace values count as missing; with number "12" and name "학생" the
            // result is "12-학생".
            if (!string.IsNullOrWhiteSpace(number) && !string.IsNullOrWhiteSpace(name))
            {
                return number + "-" + name;
            }
            if (!string.IsNullOrWhiteSpace(number)) return number;
            if (!string.IsNullOrWhiteSpace(name)) return name;
            // With neither value present, the Windows account name is used, so the result is never
            // empty.
            return Environment.UserName;
        }




        /// <summary>
        /// 제출창 기본 폴더. 저장 폴더는 학생이 제출창에서 직접 선택합니다.
        /// </summary>
        private static string GetDefaultSendDirForPdfAnnotation()
        {
            try
            {
                // Creates the folder if needed, and an existing folder is left as it is, so the
                // returned directory exists on success.
                string myDocs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                string sendDir = Path.Combine(myDocs, "AI 클래스 공유폴더", "보낼파일");
                Directory.CreateDirectory(sendDir);
                return sendDir;
            }
            catch
            {
                // The catch builds the same path and tries once more; a second failure escapes to
                // the caller.
                string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "AI 클래스 공유폴더", "보낼파일");
                Directory.CreateDirectory(fallback);
                return fallback;
            }
        }

        // joinId를 /join/<joinId> 또는 /invite_link/<joinId>에서 추출
        private string ExtractJoinId(string url)
        {
            var m = Regex.Match(url, "(?:join|invite_link)/([^/?#\\s]+)", RegexOptions.IgnoreCase);
            if (!m.Success) return "";
            return m.Groups[1].Value;
        }

        /// <summary>
        /// SearchBox 탭 오픈
        /// </summary>
        private async void CreateNewTabSearchBox(string url, string SearchBox)
        {
            // Opens the search-box tab at most once. The flag is set before the await, so a second
            // call made during initialization also returns, and this method doesn't reset it.
            if (SearchBoxOpened)
            {
                return;
            }

            SearchBoxOpened = true;
            WebView2 webView = new WebView2() { Dock = DockStyle.Fill };

            await InitializeTabWebViewAsync(webView, url, 0);

            TabPage newTab = new TabPage("여는 중...         ");
            newTab.Controls.Add(webView);
            // The tag is the given SearchBox text, and the url is not added to it as it is for
            // normal tabs. The tab is added without being selected, and openedUrls and t.bin are
            // not touched.
            newTab.Tag = SearchBox;

            tabControl.TabPages.Add(newTab);

            isUrlTextBoxClicked = false;


            try
            {
                // Every search-box tab makes its own url the temporary home page, whatever the
                // user's role.
                temphomepage = url;
            }
            catch
            {
            }
        }

        private void AttachPermissionHandler(Microsoft.Web.WebView2.WinForms.WebView2 webView)
        {
            // Must run after CoreWebView2 has been initialized; before that, the property access
            // fails and the exception is swallowed, so no handler is attached.
            try
            {
                // CoreWebView2가 초기화된 후 PermissionRequested 이벤트에 핸들러를 붙입니다.
                webView.CoreWebView2.PermissionRequested += (s, args) =>
                {
                    try
                    {
                        // args.Uri는 현재 페이지 또는 요청이 발생한 URI일 수 있으므로 null 체크
                        string uri = (args.Uri ?? "").ToLower();

                        // 특정 도메인(entry)에서 마이크/카메라 권한을 허용
                        if (Uri.TryCreate(uri, UriKind.Absolute, out Uri requestUri) &&
                            (string.Equals(requestUri.Host, "playentry.org", StringComparison.OrdinalIgnoreCase) ||
                             requestUri.Host.EndsWith(".playentry.org", StringComparison.OrdinalIgnoreCase)))
                        {
                            // Only microphone and camera requests are granted without a prompt;
                            // for other kinds, or other hosts, the event is left unhandled so
                            // WebView2's default behavior applies.
                            if (args.PermissionKind == CoreWebView2PermissionKind.Microphone
                                || args.PermissionKind == CoreWebView2PermissionKind.Camera)
                            {
                                // 자동으로 허용하고 처리했음을 표시합니다.
                                args.State = CoreWebView2PermissionState.Allow;
                                // Handled stops any further handling of the request, so the Allow
                                // set here is applied without a prompt.
                                args.Handled = true;
                                return;
                            }
                        }

                        // 기타 권한은 기본 동작(또는 사용자 프롬프트)을 따릅니다.
                    }
                    catch
                    {
                        // 핸들러에서 예외가 발생해도 전체 동작에 영향 없도록 무시
                    }
                };
            }
            catch
            {
                // CoreWebView2가 아직 초기화되지 않았거나 예외 시 무시
            }
        }



    }
}
