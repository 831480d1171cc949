/*
 * Builds the form's browser shell: a toolbar with navigation buttons and an address box sits above
 * an owner-drawn tab control whose pages host WebView2 views. WebSetup creates these controls and
 * then awaits InitializeAsync, which moves them into panel5 and panel1, opens a startup tab and
 * opens more tabs listed in an XML file under the user profile. Text typed in the address box is
 * sorted into an IPv4 address, a string of digits and dots, or a host name, and is then either
 * loaded or turned into a search URL. Popup requests either go to WebView2's own window or become
 * new tabs. ApplyPdfClassInternetOnlyLessonCondition rearranges the outer tabs for a mode that
 * shows only the lesson tab.
 */
using Microsoft.VisualBasic;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using PdfiumViewer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.XPath;
using WinFormsApp17;

namespace renraNor
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Puts the form into the internet-only lesson layout. It hides the btnSam pair, makes
        /// tabPage2 the visible and selected outer tab, and takes tabPage1 out of the TabControl
        /// while keeping it in hiddenTabPage0. It then docks paneltabcontrol to fill panel1. After
        /// a forced layout and repaint, it queues a second pass with BeginInvoke, so layout that
        /// runs later in the same load sequence does not overwrite this state.
        /// </summary>
        private void ApplyPdfClassInternetOnlyLessonCondition()
        {
            ArrangeToolOnly();

            // Exact condition: internet lesson publish only.
            btnSam.Visible = false;
            lblsam.Visible = false;

            if (!tabControl1.TabPages.Contains(tabPage2))
            {
                // Index 1 places tabPage2 right after the first tab. Math.Min keeps the index
                // valid when the collection is empty, because a count of 0 gives index 0.
                int insertIndex = Math.Min(1, tabControl1.TabPages.Count);
                tabControl1.TabPages.Insert(insertIndex, tabPage2);
            }

            tabControl1.SelectedTab = tabPage2;
            EnsurePdfClassTabVisual();

            // Keep the login tab alive, but remove it from the visible TabControl
            // so it cannot take focus from the internet lesson/tool tabs.
            if (tabControl1.TabPages.Contains(tabPage1))
            {
                // The page goes into hiddenTabPage0 before it is removed, so other code can find
                // it and insert it again. Removing a page from TabPages does not dispose it.
                hiddenTabPage0 = tabPage1;
                tabControl1.TabPages.Remove(tabPage1);
            }

            panelweb.Visible = true;
            panelweb.BringToFront();

            if (panel5 != null) panel5.Visible = true;
            if (paneltoolstrip != null) paneltoolstrip.Visible = true;

            if (panel1 != null && paneltabcontrol != null)
            {
                // WebSetup may have left paneltabcontrol parented to the form itself, so it is
                // moved into panel1 when needed. Fill docking then lets panel1's layout size it,
                // taking over from the fixed Location and Size that WebSetup and OnResize compute.
                if (paneltabcontrol.Parent != panel1)
                    panel1.Controls.Add(paneltabcontrol);

                paneltabcontrol.Dock = DockStyle.Fill;
                paneltabcontrol.Location = Point.Empty;
                paneltabcontrol.Margin = Padding.Empty;
                paneltabcontrol.AutoScroll = false;
                paneltabcontrol.Visible = true;
                paneltabcontrol.BringToFront();
            }

            if (tabControl != null)
            {
                tabControl.Dock = DockStyle.Fill;
                tabControl.Margin = Padding.Empty;
                tabControl.Visible = true;
                tabControl.BringToFront();
            }

            // PerformLayout on each container, followed by Invalidate(true) and Update, applies
            // the new docking and visibility and paints them now instead of on a later idle
            // message.
            panel1?.PerformLayout();
            panelweb.PerformLayout();
            tabPage2.PerformLayout();
            tabControl1.PerformLayout();
            PerformLayout();
            Invalidate(true);
            Update();

            // Form Load / WebSetup can re-run layout after this method.
            // Re-assert the PDF class condition once more after the current
            // message loop turn so the final state is not "Load 함수 실행 후".
            BeginInvoke(new Action(() =>
            {
                // The queued callback can run after the form has started closing, and touching
                // disposed controls would throw, so it returns early.
                if (IsDisposed || Disposing) return;

                btnSam.Visible = false;
                lblsam.Visible = false;

                if (tabControl1.TabPages.Contains(tabPage2))
                    tabControl1.SelectedTab = tabPage2;

                EnsurePdfClassTabVisual();

                // _pdfClassTab belongs to the inner browser tabControl, not to tabControl1. It is
                // selected only if EnsurePdfClassTabVisual has left it among that control's pages.
                if (_pdfClassTab != null && tabControl.TabPages.Contains(_pdfClassTab))
                    tabControl.SelectedTab = _pdfClassTab;

                panel1?.PerformLayout();
                panelweb.PerformLayout();
                paneltabcontrol?.PerformLayout();
                tabControl?.PerformLayout();
                Invalidate(true);
                Update();
            }));

            // The log records the outer tab title, the outer tab count, toolbar visibility and the
            // panel bounds as they stand after the synchronous pass, before the queued callback
            // has run.
            PdfClassDebugLog.Write(string.Concat(new[]
            {
                "PDF Class entered exact internet-only lesson condition. outerTab=" + (tabControl1.SelectedTab?.Text ?? "<null>"),
                ", outerCount=" + tabControl1.TabPages.Count,
                ", toolbarVisible=" + (paneltoolstrip?.Visible ?? false),
                ", panelTabBounds=" + (paneltabcontrol?.Bounds.ToString() ?? "<null>")
            }));
        }

        /// <summary>
        /// Creates the toolbar and the inner tab control, prepares the WebView2 cache folder and
        /// the history file path, then awaits InitializeAsync and starts the host timers.
        /// isWebSetupStarted is set before the first await, so a second call, including one made
        /// while InitializeAsync is still pending, returns at once. This method never clears the
        /// flag.
        /// </summary>
        private async Task WebSetup()
        {
            LogPdfClassUiState($"WebSetup:entry running={isWebSetupStarted}");
            if (isWebSetupStarted)
            {
                PdfClassDebugLog.Write("WebSetup skipped because another setup is running.");
                return;
            }
            isWebSetupStarted = true;
            
            
            btnRestartProgram.Visible = false;
            isFirstTabAlive = true;

            try
            {
                temphomepage = homepage;
            }
            catch
            {

            }

            // DPI 값 가져오기
            int dpi = GetDpiForWindow(this.Handle);
            // DPI 배율 계산 (96 DPI 기준)
            dpiScale = (float)dpi / 96;
            // The toolbar and tab control are built only when both host panels exist. dpiScale,
            // computed just above as window DPI divided by 96 (144 DPI gives 1.5), is used later
            // by InitializeAsync and OnResize to size the tab panel.
            if (paneltoolstrip != null && paneltabcontrol != null)
            {
                // Panel 크기 설정
                paneltoolstrip.Dock = DockStyle.Top; // 상단 고정
                paneltabcontrol.Dock = DockStyle.Fill; // 패널이 나머지 공간 채우기

                paneltoolstrip.AutoSize = true; // 내용물(ToolStrip)에 맞게 크기 조정 → 패널 높이 자동 계산
                // The ToolStrip has not been added yet, so paneltoolstrip.Height is still its
                // earlier height. This Location and Size are therefore provisional;
                // InitializeAsync and OnResize compute them again.
                paneltabcontrol.Location = new Point(0, paneltoolstrip.Height); // ToolStrip 아래에 배치
                paneltabcontrol.Size = new Size(this.Width, this.Height - paneltoolstrip.Height); // 크기 설정

                paneltabcontrol.AutoScroll = true;
                paneltabcontrol.Font = new Font(paneltabcontrol.Font.FontFamily, urlfontsizep);

                // ToolStrip 생성
                toolStrip = new ToolStrip
                {
                    Dock = DockStyle.Top,
                    Stretch = true
                };
                // buttonsize sets both the ToolStrip's image scaling size and the thumbnail size
                // of each button image, so the pre-scaled images match the space the strip
                // reserves for them.
                int iconSize = buttonsize;
                toolStrip.ImageScalingSize = new Size(iconSize, iconSize);

                // WebPanel 안에 ToolStrip 추가
                paneltoolstrip.Controls.Add(toolStrip);

                // 버튼 생성 및 추가
                backButton = new ToolStripButton();
                // GetThumbnailImage returns a new bitmap at iconSize by iconSize, for example
                // 32×32 when buttonsize is 32. The same pattern is used for every button.
                backButton.Image = Properties.Resources.back.GetThumbnailImage(iconSize, iconSize, null, IntPtr.Zero);
                backButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
                backButton.Click += BackButton_Click;
                toolStrip.Items.Add(backButton);

                forwardButton = new ToolStripButton();
                forwardButton.Image = Properties.Resources.forward.GetThumbnailImage(iconSize, iconSize, null, IntPtr.Zero);
                forwardButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
                forwardButton.Click += ForwardButton_Click;
                toolStrip.Items.Add(forwardButton);

                refreshButton = new ToolStripButton();
                refreshButton.Image = Properties.Resources.refresh.GetThumbnailImage(iconSize, iconSize, null, IntPtr.Zero);
                refreshButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
                refreshButton.Click += RefreshButton_Click;
                toolStrip.Items.Add(refreshButton);

                homeButton = new ToolStripButton();
                homeButton.Image = Properties.Resources.home.GetThumbnailImage(iconSize, iconSize, null, IntPtr.Zero);
                homeButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
                homeButton.Click += HomeButton_Click;
                toolStrip.Items.Add(homeButton);

                urlTextBox = new ToolStripTextBox();
                urlTextBox.KeyDown += UrlTextBox_KeyDown;
                toolStrip.Items.Add(urlTextBox);
                // Only teachers see the address box and the Go button. For other users they stay
                // in the strip, hidden, with their handlers still attached, and navigation is left
                // to back, forward, refresh and home.
                if (isTeacher == true)
                    urlTextBox.Visible = true;
                else
                    urlTextBox.Visible = false;

                goButton = new ToolStripButton();
                goButton.Image = Properties.Resources.go.GetThumbnailImage(iconSize, iconSize, null, IntPtr.Zero);
                goButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
                goButton.Click += GoButton_Click;
                toolStrip.Items.Add(goButton);

                if (isTeacher == true)
                    goButton.Visible = true;
                else
                    goButton.Visible = false;

                backButton.ToolTipText = "뒤로 가기";
                forwardButton.ToolTipText = "앞으로 가기";
                refreshButton.ToolTipText = "새로 고침";
                homeButton.ToolTipText = "홈페이지로 가기";
                goButton.ToolTipText = "주소로 이동하기";

                // The two panels are added to the form here. InitializeAsync later adds them to
                // panel5 and panel1, and in WinForms adding a control to another Controls
                // collection takes it out of its current parent.
                this.Controls.Add(paneltoolstrip);

                // A new MyTabControl replaces whatever tabControl referred to before. The log
                // records the old instance's identity hash so replacements can be traced. The old
                // instance's pages and handlers are left as they are.
                PdfClassDebugLog.Write("WebSetup creating NEW tabControl. old=" + RuntimeHelpers.GetHashCode(tabControl));
                tabControl = new MyTabControl
                {
                    Dock = DockStyle.Fill,
                    DrawMode = TabDrawMode.OwnerDrawFixed
                };
                // With owner drawing, TabControl_DrawItem paints every tab header. The mouse and
                // selection handlers are attached once to each new instance created here.
                tabControl.DrawItem += new DrawItemEventHandler(TabControl_DrawItem);
                tabControl.MouseClick += TabControl_MouseClick;
                tabControl.MouseMove += this.tabControl_MouseMove;
                tabControl.Selecting += TabControl_Selecting;
                tabControl.SelectedIndexChanged += TabControl_SelectedIndexChanged;
                tabControl.BringToFront();

                // 패널에 TabControl 추가
                paneltabcontrol.Controls.Add(tabControl);

                // 폼에 패널 추가
                this.Controls.Add(paneltabcontrol);
                LogPdfClassUiState("WebSetup:after-host-add");
            }

            // Sets the first width of the address box: the ToolStrip width minus the four
            // navigation buttons and 20 pixels. For example, 800 − 4×40 − 20 = 620.
            // AdjustUrlTextBoxSize later recomputes it with the Go button included and another 30
            // pixels of margin.
            int buttonWidth = backButton.Width + forwardButton.Width + refreshButton.Width + homeButton.Width; // 4개 버튼 너비 합
            int availableWidth = toolStrip.Width - buttonWidth - 20; // 버튼 + 여백 제외한 너비
            urlTextBox.Size = new Size(availableWidth, urlTextBox.Height);
            urlTextBox.Font = new Font(urlTextBox.Font.FontFamily, urlfontsize);

            urlTextBox.MouseDown += UrlTextBox_MouseDown;
            urlTextBox.MouseMove += UrlTextBox_MouseMove;
            urlTextBox.MouseUp += UrlTextBox_MouseUp;
            urlTextBox.MouseHover += UrlTextBox_MouseHover;
            urlTextBox.LostFocus += UrlTextBox_LostFocus;

            // 실행 파일 이름 추출
            string appName = Assembly.GetExecutingAssembly().GetName().Name;

            // 실행 경로
            string exePath = AppDomain.CurrentDomain.BaseDirectory;

            // 캐시 경로: [exe이름].exe.WebView2 → EBWebView
            string cachePath = Path.Combine(exePath, $"{appName}.exe.WebView2", "EBWebView");

            // 디렉토리 생성
            Directory.CreateDirectory(cachePath);

            // 기존 탭 불러오기 및 방문 기록 설정
            historyFilePath = Path.Combine(cachePath, "history.txt");
            // history.txt lives in the cache folder created above, <exe
            // name>.exe.WebView2\EBWebView next to the executable. historyFilePath must be set
            // before this call. The call is not awaited, so InitializeAsync starts without waiting
            // for it.
            LoadHistoryAndSetupAsync();

            LogPdfClassUiState("WebSetup:before-InitializeAsync");
            // MarkPdfClassShellReady and StartBrowserHostTimers run only after InitializeAsync has
            // finished creating the startup and XML-listed tabs.
            await InitializeAsync();
            LogPdfClassUiState("WebSetup:after-InitializeAsync");
            MarkPdfClassShellReady();
            StartBrowserHostTimers();
            LogPdfClassUiState("WebSetup:exit");
        }

        /// <summary>
        /// Moves the toolbar panel into panel5 and the tab panel into panel1. It then opens the
        /// startup tab when allowed, sizes the panels, adds the "+" tab for teachers, and finally
        /// opens the links listed in the cloudplatform XML file, one after another in document
        /// order.
        /// </summary>
        private async Task InitializeAsync()
        {
            LogPdfClassUiState("InitializeAsync:entry");

            // Panel 크기 설정
            panel1.Dock = DockStyle.Fill;

            // 패널에 ToolStrip, TabControl 추가
            panel5.Controls.Add(paneltoolstrip);
            panel1.Controls.Add(paneltabcontrol);
            LogPdfClassUiState("InitializeAsync:after-panel-add");

            // The startup tab is skipped on the first empty PDF-class launch, when conInternet is
            // blank, or when it trims to about:blank in any case. For example, "  ABOUT:BLANK "
            // opens no tab.
            bool firstPdfEmptyLaunch = IsFirstPdfClassEmptyLaunch();

            if (!firstPdfEmptyLaunch
                && !string.IsNullOrWhiteSpace(conInternet)
                && !string.Equals(conInternet.Trim(), "about:blank", StringComparison.OrdinalIgnoreCase))
            {
                PdfClassDebugLog.Write("InitializeAsync creating startup URL tab: " + conInternet);
                // The startup tab is created with true as its last argument and lastSelectedTabTag
                // as its tag. The XML links below pass false and use their own URL as the tag.
                await CreateNewTab(conInternet, lastSelectedTabTag, true);
                LogPdfClassUiState("InitializeAsync:after-startup-tab");
            }
            else
            {
                PdfClassDebugLog.Write("InitializeAsync skipped startup URL tab. firstPdfOnly=" + firstPdfEmptyLaunch + ", conInternet=" + (conInternet ?? "<null>"));
            }

            paneltabcontrol.Location = new Point(0, paneltoolstrip.Height);
            // Worked example: Height 900, toolstrip height 40, urlfontsize 12 and dpiScale 1.5
            // give 12 × 5.25 = 63, so the height is 900 − 40 − 40 − 63 = 757. The width is reduced
            // by defaultFontSize. OnResize uses the same formula, so the two stay in step.
            paneltabcontrol.Size = new Size(this.Width - defaultFontSize, this.Height - paneltoolstrip.Height - paneltoolstrip.Height - (int)(urlfontsize * (3.5 * dpiScale)));
            paneltabcontrol.AutoScroll = true;
            panel5.Size = new Size(panel1.Width, paneltoolstrip.Height);

            // AdjustUrlTextBoxSizeAsync is async void. InitializeAsync goes on without waiting for
            // the width update, and exceptions from it do not come back to this method.
            AdjustUrlTextBoxSizeAsync();
            if (isTeacher == true)
            {
                // "+" 탭 버튼 추가
                tabControl.TabPages.Add(new TabPage("+"));

                // 탭 선택 변경 지점
                tabControl.Selecting -= new TabControlCancelEventHandler(TabControl_Selecting);
                tabControl.Selecting += new TabControlCancelEventHandler(TabControl_Selecting);
            }

            string userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // 사용자 계정 폴더 안의 'cloudplatform' 폴더에서 'cloudplatform.xml' 파일을 찾기
            string fullPath = Path.Combine(userProfilePath, "cloudplatform", "cloudplatform.xml");
            
            // A missing file simply means no extra tabs. XDocument.Load is not wrapped in a try
            // block, so malformed XML throws out of InitializeAsync.
            if (File.Exists(fullPath))
            {
                XDocument doc = XDocument.Load(fullPath);
                XElement? books = doc.Element("Books");
                if (books != null)
                {
                    // Collects the trimmed text of every direct child of the Books root whose
                    // local name starts with the given prefix, ignoring case, in document order.
                    var links = books.Elements()
                        .Where(e => e.Name.LocalName.StartsWith("인터넷파일", StringComparison.OrdinalIgnoreCase))
                        .Select(e => e.Value.Trim())
                        .ToList();

                    int linkNumber = 1;
                    foreach (string html in links)
                    {
                        // The first matching element never opens a tab; only the second and later
                        // ones do. For example, three elements give two tabs, for the second and
                        // third links. Each tab is awaited before the next one is created.
                        if (linkNumber > 1)
                            await CreateNewTab(html, html, false);
                        linkNumber++;
                    }
                }
            }

        }

        /// <summary>
        /// An async void wrapper that lets synchronous callers start the width adjustment without
        /// awaiting it.
        /// </summary>
        private async void AdjustUrlTextBoxSizeAsync()
        {
            await AdjustUrlTextBoxSize();
        }

        /// <summary>
        /// Returns without cancelling while a remote tab close is in progress, so those selection
        /// changes go through. When suspendSelecting is set, it cancels every change and shows a
        /// notice at the form's location. When the close button is hovered and the index differs
        /// from oldIndex, it cancels the change, records the index in closeButtonIndex and clears
        /// the hover flag.
        /// </summary>
        private void TabControl_Selecting(object? sender, TabControlCancelEventArgs e)
        {
            if (_isRemoteTabClosing)
            {
                return;
            }
            if (suspendSelecting)
            {
                e.Cancel = true;
                WinFormsApp17.NotificationForm.ShowNotification("현재 탭에 주목중입니다.", this.Location);
                return;
            }

            var control = sender as MyTabControl;
            if (isCloseButtonHovered && control.SelectedIndex != oldIndex)
            {
                // 선택 변경 무시
                e.Cancel = true;
                closeButtonIndex = control.SelectedIndex;
                isCloseButtonHovered = false;
            }
        }

        /// <summary>
        /// Recomputes the same panel geometry as InitializeAsync. The null checks cover resizes
        /// that happen before WebSetup has created the panels. base.OnResize runs first, so Resize
        /// subscribers are raised before this layout work. The toolbar panel is then sized to
        /// toolStrip.Width − 1.
        /// </summary>
        protected override async void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (paneltabcontrol != null && paneltoolstrip != null)
            {
                paneltabcontrol.Location = new Point(0, paneltoolstrip.Height);
                paneltabcontrol.Size = new Size(this.Width - defaultFontSize, this.Height - paneltoolstrip.Height - paneltoolstrip.Height - (int)(urlfontsize * (3.5 * dpiScale)));
                await AdjustUrlTextBoxSize();
                if (backButton != null &&
                    forwardButton != null &&
                    refreshButton != null &&
                    homeButton != null &&
                    paneltoolstrip != null)
                {
                    paneltoolstrip.Size = new Size(toolStrip.Width - 1, paneltoolstrip.Height);
                }
            }
        }

        /// <summary>
        /// When called off the UI thread, it re-enters through Invoke. Invoke returns once the
        /// async lambda reaches its first await, not when the resize is done. Width example: five
        /// 40-pixel buttons plus 30 gives 230, so with an 800-pixel strip the box becomes 800 − 230
        /// − 20 = 550.
        /// </summary>
        private async Task AdjustUrlTextBoxSize()
        {
            if (this.InvokeRequired)
            {
                // UI 스레드에서 실행
                this.Invoke(new MethodInvoker(async () => await AdjustUrlTextBoxSize()));
                return;
            }

            if (backButton != null && forwardButton != null && refreshButton != null && homeButton != null)
            {
                int buttonWidth = await Task.Run(() =>
                {
                    if (goButton == null)
                    {
                        goButton.Width = 20;
                    }
                    return backButton.Width + forwardButton.Width + refreshButton.Width + homeButton.Width + goButton.Width + 30;
                });

                int availableWidth = await Task.Run(() => toolStrip.Width - buttonWidth - 20);

                urlTextBox.Size = await Task.Run(() => new Size(availableWidth, urlTextBox.Height));
            }
        }

        /// <summary>
        /// Copies the selected tab's URL into the address box and into lastpage, which
        /// CoreWebView2_NewWindowRequested compares against. A tab without a WebView2, or whose
        /// Source is null such as "+", leaves both values unchanged.
        /// </summary>
        private void TabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            // 선택된 탭의 URL을 URL 텍스트박스에 표시
            if (tabControl.SelectedTab != null)
            {
                WebView2 webView = FindWebView2(tabControl.SelectedTab);
                if (webView?.Source != null)
                {
                    urlTextBox.Text = webView.Source.ToString();
                    lastpage = urlTextBox.Text;
                }

            }

        }

        private async void UrlTextBox_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Handled and SuppressKeyPress keep the Enter key from being passed on to the text
                // box control.
                e.Handled = true;
                e.SuppressKeyPress = true;

                string? url = urlTextBox.Text;
                string? withoutDots = null;
                string? enteredUrl = url;

                // IPv4 주소: ^ 와 $ 로 전체 일치 검사
                Regex regexiplink = new Regex(@"^(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})$");

                try
                {
                    // withoutDots is the input with every dot removed. int.TryParse on it detects
                    // text made of digits and dots, so "3.14" gives 314. Too many digits overflow
                    // int: "12345678901" fails to parse and falls through to the host-name branch.
                    withoutDots = url.Replace(".", "");
                }
                catch
                {

                }

                if (regexiplink.IsMatch(url))
                {
                    // URL에 'http://' 또는 'https://' 추가
                    if (!url.StartsWith("http://") && !url.StartsWith("https://"))
                    {
                        url = "http://" + url;
                        UpdateCurrentTab(url);
                    }
                }
                else if (int.TryParse(withoutDots, out _))
                {
                    // Input made only of digits and dots is searched as escaped text instead of
                    // being treated as a host.
                    url = searchUrlPrefix + Uri.EscapeDataString(url);

                    UpdateCurrentTab(url);
                }
                else
                {
                    // URL에 'http://' 또는 'https://' 추가
                    if (!url.StartsWith("http://") && !url.StartsWith("https://"))
                    {
                        url = "http://" + url; // 기본적으로 http 추가
                    }

                    // URL이 유효한 형식인지 확인
                    if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
                    {
                        if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                        {
                            int position = url.IndexOf("//");
                            string withoutScheme = "";
                            if (position >= 0)
                            {
                                withoutScheme = url.Substring(position + 2);
                                try
                                {
                                    withoutDots = withoutScheme.Replace(".", "");
                                }
                                catch
                                {

                                }
                            }

                            if (regexiplink.IsMatch(withoutScheme))
                            {
                                UpdateCurrentTab(url);
                            }
                            else if (int.TryParse(withoutDots, out _))
                            {
                                // In this branch the text after the scheme is appended to the
                                // search prefix without escaping, unlike the other search paths.
                                url = searchUrlPrefix + withoutScheme;
                                UpdateCurrentTab(url);
                            }
                            else
                            {
                                try
                                {
                                    // Whether the host resolves decides between loading and
                                    // searching. The returned addresses are discarded, and any
                                    // exception, such as an unknown host, leads to a search for
                                    // the text exactly as typed.
                                    await Dns.GetHostAddressesAsync(uri.DnsSafeHost);
                                    UpdateCurrentTab(url);
                                }
                                catch
                                {
                                    url = searchUrlPrefix + Uri.EscapeDataString(enteredUrl);
                                    UpdateCurrentTab(url);
                                }
                            }

                            await RecordVisitAsync(url); // 방문 기록 업데이트
                            return;
                        }
                    }

                    url = searchUrlPrefix + Uri.EscapeDataString(enteredUrl);
                    UpdateCurrentTab(url);
                }
                await RecordVisitAsync(url); // 방문 기록 업데이트
            }
        }

        /// <summary>
        /// A synchronous, static counterpart of the sorting in UrlTextBox_KeyDown that returns the
        /// URL instead of loading it. It uses the blocking Dns.GetHostAddresses, so a call can take
        /// as long as the resolver does. Because a static method reads searchUrlPrefix, that member
        /// is static or const.
        /// </summary>
        private static string VerifyingWebAddresses(string url)
        {
            string? withoutDots = null;
            string? enteredUrl = url;

            // IPv4 주소: ^ 와 $ 로 전체 일치 검사
            Regex regexiplink = new Regex(@"^(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})$");

            try
            {
                withoutDots = url.Replace(".", "");
            }
            catch
            {

            }

            if (regexiplink.IsMatch(url))
            {
                // URL에 'http://' 또는 'https://' 추가
                if (!url.StartsWith("http://") && !url.StartsWith("https://"))
                {
                    url = "http://" + url;
                }

                return url;
            }
            else if (int.TryParse(withoutDots, out _))
            {
                url = searchUrlPrefix + Uri.EscapeDataString(url);

                return url;
            }
            else
            {
                // URL에 'http://' 또는 'https://' 추가
                if (!url.StartsWith("http://") && !url.StartsWith("https://"))
                {
                    url = "http://" + url; // 기본적으로 http 추가
                }

                // URL이 유효한 형식인지 확인
                if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
                {
                    if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    {
                        int position = url.IndexOf("//");
                        string? withoutScheme = "";
                        if (position >= 0)
                        {
                            withoutScheme = url.Substring(position + 2);
                            try
                            {
                                withoutDots = withoutScheme.Replace(".", "");
                            }
                            catch
                            {

                            }
                        }

                        if (regexiplink.IsMatch(withoutScheme))
                        {
                            return url;
                        }
                        else if (int.TryParse(withoutDots, out _))
                        {
                            url = searchUrlPrefix + withoutScheme;
                            return url;
                        }
                        else
                        {
                            try
                            {
                                System.Net.Dns.GetHostAddresses(uri.DnsSafeHost);
                                return url;
                            }
                            catch
                            {
                                url = searchUrlPrefix + Uri.EscapeDataString(enteredUrl);
                                return url;
                            }
                        }
                    }
                }

                url = searchUrlPrefix + Uri.EscapeDataString(enteredUrl);
                return url;
            }
        }

        /// <summary>
        /// Decides how a page's popup request is handled. Returning before Handled is set leaves
        /// WebView2 to open its own popup window. That happens for blank popups and one page path
        /// on certain hosts, for every popup on one host except URIs containing a particular path
        /// word, and for sign-in and OAuth style URIs. A fixed home address in two spellings, and
        /// any page on one particular host, skip these checks, and their popups always become tabs.
        /// </summary>
        private void CoreWebView2_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {

            if (!e.Uri.Equals("https://vendor-home.example/") && e.Uri != "https://vendor-home.example" && !lastpage.Contains("datamine.co.kr"))
            {
                if ((lastpage.Contains("tkbell.co.kr") && e.Uri == "about:blank") || (lastpage.Contains("tkbell.co.kr/user/tkboard/make/create") || (lastpage == "https://hi.goe.go.kr/" && e.Uri == "about:blank")))
                {
                    return;
                }
                else if ((lastpage.Contains("tkbell.co.kr") && e.Uri.Contains("tkboard")) == false)
                {
                    if (lastpage.Contains("tkbell.co.kr"))
                    {
                        return;
                    }
                    else if (Uri.TryCreate(lastpage, UriKind.Absolute, out Uri? lastPageUri) && ((lastPageUri.Host == "create.kahoot.it" && e.Uri.Contains("about:blank")) || e.Uri.Contains("nid.naver") || e.Uri.Contains("javascript") || e.Uri.Contains("auth.whalespace")))
                    {
                        return;
                    }
                    else if (e.Uri.Contains("oauth/authorize") || e.Uri.Contains("authType=signInViaPopup")
                        || (e.Uri.Contains("/o/oauth2") && e.Uri.Contains("google")))
                    {
                        return; // 창 차단 X
                    }
                }

            }
            // Setting Handled suppresses WebView2's own window. A request for about:blank#blocked
            // is then dropped entirely.
            e.Handled = true;

            if (e.Uri == "about:blank#blocked")
            {
                return;
            }

            // BeginInvoke moves tab creation out of the event callback. After the new tab is
            // created, the "+" tab is removed and added again so it stays last. Any WebView2
            // inside it is stopped and disposed first, and the Selecting handler is detached
            // before being attached again.
            this.BeginInvoke(new Action(async () =>
            {

                await CreateNewTab(e.Uri, lastSelectedTabTag,true);

                var tabControl = this.tabControl;

                foreach (TabPage tab in tabControl.TabPages)
                {
                    if (tab.Text == "+")
                    {
                        // + 탭 내부의 모든 WebView2 중지 및 해제
                        foreach (Control ctrl in tab.Controls)
                        {
                            if (ctrl is WebView2 web)
                            {

                                web.CoreWebView2.Stop();

                                web.Dispose();
                            }
                        }

                        tabControl.TabPages.Remove(tab);
                        tab.Dispose();

                        // '+' 탭 다시 추가
                        tabControl.TabPages.Add(new TabPage("+"));
                        // The Selecting handler is detached first, so it stays attached once.
                        tabControl.Selecting -= new TabControlCancelEventHandler(TabControl_Selecting);
                        tabControl.Selecting += new TabControlCancelEventHandler(TabControl_Selecting);
                        break;
                    }
                }

            }));
        }

        /// <summary>
        /// Every request is marked handled, so window.open calls from the view this handler serves
        /// open neither a window nor a tab.
        /// </summary>
        private void CoreWebView21_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;

            // 일반 alert은 JS에서 그대로 출력되지만
            // window.open()으로 생긴 창은 CoreWebView2NewWindowRequested로 감지 가능
            if (e.Uri == "about:blank#blocked")
            {
                return;
            }
        }
        /// <summary>
        /// Behaves the same as CoreWebView21_NewWindowRequested: every popup request is marked
        /// handled, so no window or tab is created.
        /// </summary>
        private void CoreWebView22_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;

            // 일반 alert은 JS에서 그대로 출력되지만
            // window.open()으로 생긴 창은 CoreWebView2NewWindowRequested로 감지 가능
            if (e.Uri == "about:blank#blocked")
            {
                return;
            }
        }

        /// <summary>
        /// Returns the first tab, in tab order, whose tag or WebView2 Source matches the URL after
        /// NormalizeRemoteFocusKey. It returns null for a blank URL, a missing tab control, an
        /// empty normalized key, or no match. Tabs whose tag starts with PdfClassTabRecordPrefix
        /// are skipped, so those record tabs never count as matches.
        /// </summary>
        private TabPage? FindEquivalentOpenTab(string? url)
        {
            if (string.IsNullOrWhiteSpace(url) || tabControl == null)
            {
                return null;
            }

            string normalized = NormalizeRemoteFocusKey(url);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return null;
            }

            foreach (TabPage tab in tabControl.TabPages)
            {
                string tag = tab.Tag?.ToString() ?? "";
                if (tag.StartsWith(PdfClassTabRecordPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The tag is checked before the live Source, so a tab whose tag matches is
                // returned even if its page has since navigated elsewhere.
                if (RemoteFocusTargetsEqual(tag, url, normalized))
                {
                    return tab;
                }

                WebView2? webView = FindWebView2(tab);
                string? source = webView?.Source?.ToString();
                if (!string.IsNullOrWhiteSpace(source) && RemoteFocusTargetsEqual(source, url, normalized))
                {
                    return tab;
                }
            }

            return null;
        }
    }
}
