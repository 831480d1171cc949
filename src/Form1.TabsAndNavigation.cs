/*
 * Owner-draws the browser's tab strip, handles clicks and hovers on it, and keeps the toolbar in
 * step with the selected tab's WebView2. TabControl_DrawItem stores a close rectangle for every
 * tab in closeButtonRectangles, which tabControl_MouseMove reads to show tooltips.
 * TabControl_MouseClick works out its own DPI-scaled close hit areas from GetTabRect. Closing a
 * tab disposes its WebView2 and removes its URL from t.bin and from openedUrls.
 * UpdateUrlTextBoxWithCurrentTabUrl runs after each selection change to refresh the URL box,
 * back/forward buttons, lastSelectedTabTag and temphomepage. History lines of the form
 * url|yyyyMMdd feed the URL box's autocomplete list, and two splitter handlers hold split
 * containers at fixed ratios.
 */
namespace renraNor
{
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using static System.Net.Mime.MediaTypeNames;
using System.Security.Principal;
using Microsoft.Win32;
using WinFormsApp17;
using Application = System.Windows.Forms.Application;
using MessageBox = System.Windows.Forms.MessageBox;
using PdfSharpCore.Pdf;
using PdfiumViewer;



public partial class Form1 : Form
{

    /// <summary>
    /// Paints one tab header per call. Selected tabs get a white background and black text, and
    /// other tabs gray text. PDF class tabs always show PdfClassTabDisplayTitle, laid out in a
    /// trimmed rectangle instead of at a fixed text position. The close glyph's rectangle is
    /// recorded for every tab, whether or not the glyph is drawn.
    /// </summary>
    private void TabControl_DrawItem(object sender, DrawItemEventArgs e)
    {
        // 더블 버퍼링을 활성화하여 그리기 품질을 개선합니다.
        this.DoubleBuffered = true;

        TabPage tabPage = tabControl.TabPages[e.Index];
        bool isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
        // A teacher's strip counts as a single tab at two tabs, anyone else's at one, and no close
        // glyph is drawn in that state.
        bool isSingleTab = tabControl.TabCount == 2;

        if (!isTeacher)
        {
            isSingleTab = tabControl.TabCount == 1;
        }

        e.DrawBackground();

        Rectangle rect = e.Bounds;
        bool isPdfClassTab = IsPdfClassTab(tabPage);

        // 닫기 버튼 위치 및 크기 조정
        int iconLeft = rect.X + 5;
        int textLeft = iconLeft + 20;

        // Falls back to a font built from defaultFont and defaultFontSize when the event supplies
        // none.
        Font tabFont = e.Font ?? new Font(defaultFont, defaultFontSize);
        SizeF closeButtonSize = e.Graphics.MeasureString(" x ", tabFont);
        // The close box is sized from the padded string " x ", sits 2 px inside the tab's right
        // edge and is centred vertically, so it grows with the tab font.
        Rectangle closeRect = new Rectangle(rect.Right - (int)closeButtonSize.Width - 2, rect.Y + (rect.Height - (int)closeButtonSize.Height) / 2, (int)closeButtonSize.Width, (int)closeButtonSize.Height);

        string tabText = isPdfClassTab ? PdfClassTabDisplayTitle : tabPage.Text;
        SizeF textSize = e.Graphics.MeasureString(tabText, tabFont);
        float textTop = rect.Y + (rect.Height - textSize.Height) / 2;

        if (isSelected)
        {
            e.Graphics.FillRectangle(brushes["White"], rect);
            if (!isPdfClassTab && tabIcons.TryGetValue(tabPage, out Bitmap? icon))
            {
                Point iconLocation = new Point(iconLeft, rect.Y + (rect.Height - icon.Height) / 2);
                e.Graphics.DrawImage(icon, iconLocation);
            }

            if (isPdfClassTab)
            {
                Bitmap? pdfTabIcon = tabIcons.TryGetValue(tabPage, out Bitmap? tabIcon) ? tabIcon : null;
                int pdfTextLeft = rect.X + 8;
                if (pdfTabIcon != null)
                {
                    int pdfIconY = rect.Y + (rect.Height - pdfTabIcon.Height) / 2;
                    e.Graphics.DrawImage(pdfTabIcon, rect.X + 7, pdfIconY);
                    pdfTextLeft = rect.X + 7 + pdfTabIcon.Width + 6;
                }

                // The text area starts after the icon plus 6 px, or 8 px in when there is no icon,
                // and stops 8 px before the right edge. Its width is clamped to at least 1 so a
                // very narrow tab still gives a valid rectangle, with an ellipsis where the title
                // is cut.
                RectangleF pdfTabTextRect = new RectangleF(pdfTextLeft, rect.Y, Math.Max(1, rect.Right - pdfTextLeft - 8), rect.Height);
                using StringFormat pdfTabFormat = new StringFormat
                {
                    Alignment = StringAlignment.Near,
                    LineAlignment = StringAlignment.Center,
                    Trimming = StringTrimming.EllipsisCharacter,
                    FormatFlags = StringFormatFlags.NoWrap
                };
                e.Graphics.DrawString(PdfClassTabDisplayTitle, tabFont, brushes["Black"], pdfTabTextRect, pdfTabFormat);
            }
            else
            {
                e.Graphics.DrawString(tabText, tabFont, brushes["Black"], textLeft, textTop);
            }

            // The close glyph is never drawn while suspendSelecting is set, on the first tab, on
            // the "+" tab or on PDF class tabs. With preInSchool "1", tabs whose Tag contains
            // "부모|" or whose text contains "통합학습창" are also excluded. Any other preInSchool value
            // draws no glyph at all.
            if (!suspendSelecting && preInSchool == "1")
            {
                if (!isSingleTab && tabPage.Text != "+" && e.Index != 0 && !tabPage.Tag.ToString().Contains("부모|") && !tabPage.Text.Contains("통합학습창")
                    && !IsPdfClassTab(tabPage))
                {
                    e.Graphics.DrawString("x", tabFont, brushes["Black"], closeRect, GetStringFormat());
                }
            }
            else if (!suspendSelecting && preInSchool == "0")
            {
                if (!isSingleTab && tabPage.Text != "+" && e.Index != 0
                    && !IsPdfClassTab(tabPage))
                {
                    e.Graphics.DrawString("x", tabFont, brushes["Black"], closeRect, GetStringFormat());
                }
            }

        }
        else
        {
            if (!isPdfClassTab && tabIcons.TryGetValue(tabPage, out Bitmap? icon))
            {
                // Unselected icons add 3 before halving. For a 20 px tab and a 16 px icon, the
                // selected icon sits at y+2 and the unselected one at y+(7/2)=y+3, one pixel
                // lower.
                Point iconLocation = new Point(iconLeft, rect.Y + (rect.Height - icon.Height + 3) / 2);
                e.Graphics.DrawImage(icon, iconLocation);
            }

            if (isPdfClassTab)
            {
                Bitmap? pdfTabIcon = tabIcons.TryGetValue(tabPage, out Bitmap? tabIcon) ? tabIcon : null;
                int pdfTextLeft = rect.X + 8;
                if (pdfTabIcon != null)
                {
                    int pdfIconY = rect.Y + (rect.Height - pdfTabIcon.Height) / 2;
                    e.Graphics.DrawImage(pdfTabIcon, rect.X + 7, pdfIconY);
                    pdfTextLeft = rect.X + 7 + pdfTabIcon.Width + 6;
                }

                RectangleF pdfTabTextRect = new RectangleF(pdfTextLeft, rect.Y, Math.Max(1, rect.Right - pdfTextLeft - 8), rect.Height);
                using StringFormat pdfTabFormat = new StringFormat
                {
                    Alignment = StringAlignment.Near,
                    LineAlignment = StringAlignment.Center,
                    Trimming = StringTrimming.EllipsisCharacter,
                    FormatFlags = StringFormatFlags.NoWrap
                };
                e.Graphics.DrawString(PdfClassTabDisplayTitle, tabFont, brushes["Gray"], pdfTabTextRect, pdfTabFormat);
            }
            else
            {
                e.Graphics.DrawString(tabPage.Text, tabFont, brushes["Gray"], textLeft, textTop);
            }

            if (!suspendSelecting && preInSchool == "1")
            {
                if (!isSingleTab && tabPage.Text != "+" && e.Index != 0 && !tabPage.Tag.ToString().Contains("부모|") && !tabPage.Text.Contains("통합학습창")
                    && !IsPdfClassTab(tabPage))
                {
                    e.Graphics.DrawString("x", tabFont, brushes["Black"], closeRect, GetStringFormat());
                }
            }
            else if (!suspendSelecting && preInSchool == "0")
            {
                if (!isSingleTab && tabPage.Text != "+" && e.Index != 0
                    && !IsPdfClassTab(tabPage))
                {
                    e.Graphics.DrawString("x", tabFont, brushes["Black"], closeRect, GetStringFormat());
                }
            }
        }

        e.DrawFocusRectangle();
        // Written even when no glyph was drawn; tabControl_MouseMove looks up this rectangle to
        // decide when to show a tooltip.
        closeButtonRectangles[tabPage] = closeRect;
    }

    /// <summary>
    /// Returns a new format that centres the "x" glyph both ways inside the close rectangle.
    /// </summary>
    static StringFormat GetStringFormat()
    {
        return new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter
        };
    }

    /// <summary>
    /// Handles three kinds of click: "+" opens a tab, a hit on a close area closes that tab, and a
    /// hit on a tab header selects it. The method is async void because the new-tab path awaits
    /// CreateNewTab and the close path rewrites t.bin asynchronously.
    /// </summary>
    private async void TabControl_MouseClick(object sender, MouseEventArgs e)
    {

        if (suspendSelecting) return;

        // A click outside every tab header finds no tab (null); the "+" tab is filtered out right
        // after so it never reaches the close logic.
        TabPage? clickedTab = tabControl.TabPages.Cast<TabPage>().Where((p, i) => tabControl.GetTabRect(i).Contains(e.Location)).FirstOrDefault();
        // The new tab is created from lastSelectedTabTag and newhomepage. "+" is then removed and
        // re-added so it stays the last page.
        if (clickedTab?.Text == "+")
        {
            // 새 탭을 열고 "+" 탭은 다시 맨 뒤로 보낸다.
            await CreateNewTab(newhomepage, lastSelectedTabTag, true);
            tabControl.TabPages.Remove(clickedTab);
            tabControl.TabPages.Add(clickedTab);
            // 마우스가 "+" 위에 머물러 있으면 새 탭 선택이 닫기 단추 클릭으로 취소되므로 다시 고른다.
            isCloseButtonHovered = false;
            closeButtonIndex = 9999;
            // Selects an open tab matching newhomepage when FindEquivalentOpenTab finds one, and
            // otherwise keeps whatever CreateNewTab selected.
            tabControl.SelectedTab = FindEquivalentOpenTab(newhomepage) ?? tabControl.SelectedTab;
            return;
        }

        if (tabControl.TabCount > 1)
        {
            bool isClosingOtherTab = false;
            int currentIndex = tabControl.SelectedIndex;
            // 9999 means no pending close target. Another value names the tab to act on; if it
            // differs from oldIndex, the close is treated as closing a tab other than the selected
            // one. The value is reset here so it is used only once.
            if (closeButtonIndex != 9999)
            {
                currentIndex = closeButtonIndex;
                if (oldIndex != currentIndex) { isClosingOtherTab = true; }
                closeButtonIndex = 9999;
            }

            // 부모|, 통합학습창 닫기 버튼 작동 금지
            try
            {
                // An index or Tag failure here is swallowed and the click carries on. Only
                // preInSchool "1" protects the "부모|" and "통합학습창" tabs.
                if (preInSchool == "1")
                {
                    if (tabControl.TabPages[currentIndex].Tag.ToString().Contains("부모|") || tabControl.TabPages[currentIndex].Text.Contains("통합학습창")) { return; }
                }
            }
            catch { }

            // 학생 모드에서 확인 메시지 없이 탭 닫기 버튼 눌러버리는 문제 해결
            int i = 0;
            // A teacher with two tabs starts scanning at index 1, so the first tab's close area is
            // never tested.
            if (isTeacher == true && tabControl.TabCount == 2) i = 1;

            for (; i < tabControl.TabPages.Count; i++)
            {
                Rectangle tabRect = tabControl.GetTabRect(i);
                // 닫기 버튼의 위치를 조정
                Rectangle closeRect = new Rectangle(tabRect.Right - (int)(18 * dpiScale), tabRect.Top + (int)(3 * dpiScale), (int)(15 * dpiScale), (int)(15 * dpiScale));

                if (closeRect.Contains(e.Location))
                {
                    TabPage closedTab = tabControl.TabPages[i];
                    if (IsPdfClassTab(closedTab))
                    {
                        WinFormsApp17.NotificationForm.ShowNotification("교과수업은 교사가 종료할 때 닫힙니다.", this.Location);
                        return;
                    }
                    // A close click while the target index is 0 does nothing for this tab, and the
                    // final reselect then returns to tab 0.
                    if (currentIndex == 0)
                    {
                        continue;
                    }

                    try
                    {
                        int tabCount = tabControl.TabCount;

                        if (isClosingOtherTab == false)
                        {
                            // Before removal, the next tab is selected, or the previous one when
                            // the closed tab is last. In the last-tab case currentIndex drops by
                            // one so the reselect below stays valid. For example, closing index 3
                            // of 4 selects 2 and the reselect keeps 2. Closing index 1 of 4 leaves
                            // the former index 2 at index 1, which the reselect then picks.
                            if (currentIndex < tabCount - 1)
                            {
                                // 탭은 가나다순으로 정렬하는 게 아니라서 이런 형식으로 작성됨. 활성화된 탭을 중심으로 닫힐 경우 다음 탭을 보여주거나, 마지막 탭일 경우 이전 탭을 보여줌
                                tabControl.SelectedIndex = currentIndex;
                                tabControl.SelectedTab = tabControl.TabPages[currentIndex + 1];
                            }
                            else if (currentIndex > 0)
                            {
                                tabControl.SelectedIndex = currentIndex - 1;
                                tabControl.SelectedTab = tabControl.TabPages[currentIndex - 1];
                                currentIndex -= 1;
                            }
                        }

                    }
                    catch { }
                    // Each WebView2 on the page is stopped and disposed before the page is
                    // removed; errors from a view that never initialised are ignored.
                    foreach (Control control in closedTab.Controls)
                    {
                        if (control is Microsoft.Web.WebView2.WinForms.WebView2 webView)
                        {
                            try
                            {
                                webView.CoreWebView2.Stop();
                                webView.Dispose();
                            }
                            catch { }
                        }
                    }
                    tabControl.TabPages.Remove(closedTab);

                    // 닫히는 탭의 url을 받아와 t.bin에서 제거
                    string tabTag = closedTab.Tag.ToString();
                    string urlToRemove;
                    if (tabTag.Contains("|"))
                    {
                        string[] tagParts = tabTag.Split('|');
                        urlToRemove = tagParts.Last().Trim();
                    }
                    else
                    {
                        urlToRemove = tabTag.Trim();
                    }

                    string userProfilePath   = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
                    string cloudPlatformPath = Path.Combine(userProfilePath, "cloudplatform");
                    string tBinPath = Path.Combine(cloudPlatformPath, "t.bin");

                    // t.bin is read fully, then overwritten. Every line equal to the URL, ignoring
                    // case and surrounding spaces, is dropped, and all surviving lines are written
                    // back trimmed.
                    if (File.Exists(tBinPath))
                    {
                        List<string> lines = new List<string>();
                        using (StreamReader reader = new StreamReader(tBinPath))
                        {
                            string line;
                            while ((line = await reader.ReadLineAsync()) != null)
                            {
                                // 닫힌 URL과 비교하여 t.bin에서 제거
                                if (!string.Equals(line.Trim(), urlToRemove, StringComparison.OrdinalIgnoreCase))
                                {
                                    lines.Add(line.Trim());
                                }
                            }
                        }

                        // 변경된 URL 목록을 t.bin에 다시 씀
                        using (StreamWriter writer = new StreamWriter(tBinPath, false))
                        {
                            foreach (var url in lines)
                            {
                                await writer.WriteLineAsync(url);
                            }
                        }
                    }

                    // openedUrls에서도 제거
                    openedUrls.Remove(urlToRemove);

                    closedTab.Dispose();
                    // currentIndex is 0 here only after closing the last of two tabs shifted it
                    // down. A teacher's home target then switches to newhomepage and the first tab
                    // is marked as no longer alive.
                    if (currentIndex == 0 && isFirstTabAlive == true && isTeacher == true)
                    {
                        try
                        {
                            temphomepage = newhomepage;
                        }
                        catch { }
                        isFirstTabAlive = false;
                    }
                    UpdateUrlTextBoxWithCurrentTabUrl();
                    break;
                }
                else if (tabRect.Contains(e.Location))
                {
                    // A click on a tab header outside its close area just selects that tab.
                    currentIndex = i;
                    tabControl.SelectedTab = tabControl.TabPages[i];
                    UpdateUrlTextBoxWithCurrentTabUrl();
                    break;
                }
            }

            try
            {
                // Reapplies the selection by index after any removal. An out-of-range index is
                // swallowed. oldIndex records the result for the next close-target comparison.
                tabControl.SelectedIndex = currentIndex;
                tabControl.SelectedTab = tabControl.TabPages[currentIndex];
                oldIndex = currentIndex;
                UpdateUrlTextBoxWithCurrentTabUrl();
            }
            catch { }
        }
    }

    /// <summary>
    /// Syncs the toolbar with the selected tab and assumes the tab's first control is its WebView2;
    /// any other control makes the cast fail into the outer catch. For a non-first tab that is
    /// showing about:blank while lastpage is set, it closes that tab instead.
    /// </summary>
    private void UpdateUrlTextBoxWithCurrentTabUrl()
    {
        try
        {
            if (tabControl == null || tabControl.SelectedTab == null || tabControl.SelectedTab.Controls.Count == 0)
            {
                return;
            }
            var currentWebView = (Microsoft.Web.WebView2.WinForms.WebView2)tabControl.SelectedTab.Controls[0];
            try
            {
                if (currentWebView.Source != null)
                {
                    string currentUrl = currentWebView.Source.ToString();
                    // Disposes the blank tab's WebView2, removes the page, then selects the page
                    // now at indexToClose+1 if that index is below the new count minus one,
                    // otherwise the page at indexToClose-1.
                    if (tabControl.SelectedIndex != 0 && !string.IsNullOrEmpty(lastpage) && currentUrl == "about:blank")
                    {
                        // 특정 조건을 만족하는 경우 탭을 닫고 다른 탭으로 전환합니다.
                        int indexToClose = tabControl.SelectedIndex;
                        TabPage tabToClose = tabControl.SelectedTab;

                        foreach (Control control in tabToClose.Controls)
                        {
                            if (control is Microsoft.Web.WebView2.WinForms.WebView2 webView)
                            {
                                try
                                {
                                    webView.CoreWebView2.Stop();
                                    webView.Dispose();
                                }
                                catch { }
                            }
                        }
                        tabControl.TabPages.Remove(tabToClose);
                        tabToClose.Dispose();

                        // 닫힌 탭의 인덱스를 기준으로 새 탭을 선택합니다.
                        int newTabCount = tabControl.TabCount;
                        if (indexToClose < newTabCount - 1)
                        {
                            tabControl.SelectedTab = tabControl.TabPages[indexToClose + 1];
                        }
                        else if (indexToClose > 0)
                        {
                            tabControl.SelectedTab = tabControl.TabPages[indexToClose - 1];
                        }
                    }
                    else
                    {
                        // 조건을 만족하지 않는 경우 평소대로 lastpage를 설정합니다.
                        urlTextBox.Text = currentUrl;
                        // lastpage is updated only on the normal path, so an about:blank tab never
                        // overwrites it.
                        lastpage = urlTextBox.Text;
                    }
                }
            } catch { }
            finally
            {
                // Runs even after an exception or an auto-close. The "+" handler uses the
                // resulting tag as the template for the next new tab.
                lastSelectedTabTag = tabControl.SelectedTab?.Tag?.ToString() ?? "";
            }
            

            backButton.Enabled = currentWebView.CanGoBack;
            forwardButton.Enabled = currentWebView.CanGoForward;

            isUrlTextBoxClicked = false;
            if (isTeacher)
            {
                // For a teacher, the home target is conInternet while the first tab is selected
                // and still alive, and newhomepage otherwise.
                if (tabControl.SelectedIndex == 0 && isFirstTabAlive == true)
                {
                    try
                    {
                        temphomepage = conInternet;
                    }
                    catch { }
                }
                else
                {
                    try
                    {
                        temphomepage = newhomepage;
                    }
                    catch { }
                }

                try
                {
                    // The clipboard timer runs only while a teacher's current page URL contains
                    // play.kahoot.it, and a null Source ends the method early through the catch.
                    if (currentWebView.Source.ToString().Contains("play.kahoot.it"))
                    {
                        clipboardCheckTimer.Start();
                    }
                    else
                    {
                        clipboardCheckTimer.Stop();
                    }
                }
                catch { return; }

            }

        }
        catch { }
    }

    private void BackButton_Click(object sender, EventArgs e)
    {
        NavigateCurrentTab(-1);
    }

    private void ForwardButton_Click(object sender, EventArgs e)
    {
        NavigateCurrentTab(1);
    }

    private void RefreshButton_Click(object sender, EventArgs e)
    {
        RefreshCurrentTab();
    }

    private void HomeButton_Click(object sender, EventArgs e)
    {
        GoHome();
    }

    /// <summary>
    /// An offset of -1 goes back and 1 goes forward, each only when history allows it. Other
    /// offsets, a missing WebView2 or an uninitialised core do nothing.
    /// </summary>
    private void NavigateCurrentTab(int offset)
    {
        try
        {
            if (tabControl.SelectedTab == null)
            {
                return;
            }

            var currentWebView = FindWebView2(tabControl.SelectedTab);
            if (currentWebView == null || currentWebView.CoreWebView2 == null)
            {
                return;
            }

            if (currentWebView.CanGoBack && offset == -1)
            {
                currentWebView.GoBack();
            }
            else if (currentWebView.CanGoForward && offset == 1)
            {
                currentWebView.GoForward();
            }
        }
        catch (Exception ex)
        {
            PdfClassDebugLog.Write("NavigateCurrentTab failed: " + ex, null);
        }
    }

    /// <summary>
    /// Reloads the selected tab's WebView2. If its core is not ready yet, initialisation is started
    /// and the method returns at once. The reload then happens in the continuation, and failures
    /// are only logged.
    /// </summary>
    private void RefreshCurrentTab()
    {
        try
        {
            if (tabControl.SelectedTab == null)
            {
                return;
            }

            var currentWebView = FindWebView2(tabControl.SelectedTab);
            if (currentWebView == null)
            {
                PdfClassDebugLog.Write("RefreshCurrentTab: WebView2 not found. tab=" + (tabControl.SelectedTab.Text ?? "<null>"), null);
                return;
            }

            if (currentWebView.CoreWebView2 == null)
            {
                // The continuation may run off the UI thread, so the reload is marshalled back
                // through BeginInvoke.
                currentWebView.EnsureCoreWebView2Async(null, null).ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        PdfClassDebugLog.Write("RefreshCurrentTab EnsureCoreWebView2 failed: " + t.Exception, null);
                        return;
                    }

                    try
                    {
                        BeginInvoke(new Action(() => currentWebView.Reload()));
                    }
                    catch (Exception ex)
                    {
                        PdfClassDebugLog.Write("RefreshCurrentTab delayed reload failed: " + ex, null);
                    }
                });
                return;
            }

            PdfClassDebugLog.Write("RefreshCurrentTab reload. tab=" + (tabControl.SelectedTab.Text ?? "<null>") + ", source=" + (currentWebView.Source?.ToString() ?? "<null>"), null);
            currentWebView.Reload();
        }
        catch (Exception ex)
        {
            PdfClassDebugLog.Write("RefreshCurrentTab failed: " + ex, null);
        }
    }

    /// <summary>
    /// Always navigates to conInternet, not temphomepage. A malformed URL throws in the Uri
    /// constructor and is logged.
    /// </summary>
    private void GoHome()
    {
        try
        {
            if (tabControl.SelectedTab == null)
            {
                return;
            }

            var currentWebView = FindWebView2(tabControl.SelectedTab);

            if (currentWebView == null)
            {
                return;
            }

            currentWebView.Source = new Uri(conInternet);
        }
        catch (Exception ex)
        {
            PdfClassDebugLog.Write("GoHome failed: " + ex, null);
        }
    }

    private void GoButton_Click(object sender, EventArgs e)
    {
        // Reuses the Enter-key path of the URL box with a synthesized key event, so both routes
        // navigate the same way.
        UrlTextBox_KeyDown(urlTextBox, new KeyEventArgs(Keys.Enter));
    }

    /// <summary>
    /// Each history line is url|yyyyMMdd. A known URL has its first matching line re-dated to
    /// today, and the method returns without touching autocomplete. A new URL is appended and added
    /// to autocomplete. The file is rewritten whole on both paths. Nothing is awaited, so the work
    /// runs synchronously.
    /// </summary>
    private async Task RecordVisitAsync(string url)
    {
        // Read existing history from the file
        List<string> historyEntries = new List<string>();
        if (File.Exists(historyFilePath))
        {
            historyEntries = File.ReadAllLines(historyFilePath).ToList();
        }

        // Check if the URL is already in the history
        string todayDate = DateTime.Now.ToString("yyyyMMdd");

        for (int i = 0; i < historyEntries.Count; i++)
        {
            var parts = historyEntries[i].Split('|');
            if (parts[0] == url)
            {
                // URL already exists, update the date
                historyEntries[i] = $"{url}|{todayDate}";
                File.WriteAllLines(historyFilePath, historyEntries);
                return;
            }
        }

        // If URL is new, add it to the history with today's date
        historyEntries.Add($"{url}|{todayDate}");
        File.WriteAllLines(historyFilePath, historyEntries);

        // Update the AutoCompleteCustomSource
        urlTextBox.AutoCompleteCustomSource.Add(url);
    }


    /// <summary>
    /// Rebuilds autocomplete from the history file and rewrites the file with only the kept lines.
    /// Lines without exactly one '|' or with an unparseable date are dropped, and a URL containing
    /// '|' is lost this way.
    /// </summary>
    private async Task LoadHistoryAsync()
    {
        if (File.Exists(historyFilePath))
        {
            // 기록을 읽어옵니다.
            var historyEntries = File.ReadAllLines(historyFilePath).ToList();

            // 기록을 처리합니다.
            var updatedEntries = new List<string>();
            var autoCompleteSource = new AutoCompleteStringCollection();

            foreach (var entry in historyEntries)
            {
                // 기록을 분리합니다.
                var parts = entry.Split('|');
                if (parts.Length != 2)
                {
                    // 잘못된 형식의 경우 건너뜁니다.
                    continue;
                }

                string url = parts[0];
                string dateString = parts[1];
                // The parsed date is midnight, so age includes the time of day. With
                // history_period 30, an entry dated 30 days ago is 30.x days old after midnight
                // and is dropped, while one dated 29 days ago is kept.
                if (DateTime.TryParseExact(dateString, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                {
                    // 날짜를 확인합니다. 기간 내의 기록만 유효합니다.
                    if ((DateTime.Now - date).TotalDays <= history_period)
                    {
                        // 유효한 기록과 URL 추가
                        updatedEntries.Add(entry);
                        autoCompleteSource.Add(url);
                    }
                }
            }

            // AutoCompleteCustomSource를 업데이트
            urlTextBox.AutoCompleteCustomSource = autoCompleteSource;

            // 업데이트된 기록을 파일에 다시 씁니다.
            File.WriteAllLines(historyFilePath, updatedEntries);
        }
    }

    /// <summary>
    /// Autocomplete modes are switched on only after the source list has been replaced, so
    /// suggestions never come from an empty list. Being async void, it returns to the caller before
    /// loading finishes.
    /// </summary>
    private async void LoadHistoryAndSetupAsync()
    {
        // 기록 로드 작업을 비동기로 수행
        await LoadHistoryAsync();
        urlTextBox.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        urlTextBox.AutoCompleteSource = AutoCompleteSource.CustomSource;
    }

    /// <summary>
    /// Drives the close and new-tab tooltips from the rectangles stored during drawing. Tabs not
    /// yet painted have no entry, and the lookup failure is ignored. The first hit sets the tooltip
    /// once and returns. Leaving every area clears it, and with one tab or fewer only the clearing
    /// step runs.
    /// </summary>
    private void tabControl_MouseMove(object sender, MouseEventArgs e)
    {
        if (tabControl.TabCount > 1)
        {
            for (int i = 0; i < tabControl.TabCount; i++)
            {
                bool isNewTabButton = tabControl.TabPages[i].Text == "+";

                try
                {
                    if (closeButtonRectangles[tabControl.TabPages[i]].Contains(e.Location))
                    {
                        isCloseButtonHovered = true;
                        if (!isTooltipShown)
                        {
                            if (isNewTabButton)
                            {
                                tip.SetToolTip(tabControl, "새 탭 열기");
                                isTooltipShown = true;
                            }
                            else
                            {
                                // Returns before setting isTooltipShown, so a teacher with two
                                // tabs never sees the close tooltip while isCloseButtonHovered
                                // stays true.
                                if (isTeacher == true && tabControl.TabCount == 2) return;
                                tip.SetToolTip(tabControl, "탭 닫기");
                                isTooltipShown= true;
                            }
                            
                        }
                        return;
                    }
                    else
                    {
                        isCloseButtonHovered = false;
                    }
                }
                catch { }
            }
        }
        if (isTooltipShown)
        {
            isCloseButtonHovered = false;
            tip.RemoveAll();
            isTooltipShown = false;
        }

    }

    private void SplitContainer1_Resize(object sender, EventArgs e)
    {
        ApplyAiPdfAnswerLayoutRatio();
    }

    /// <summary>
    /// Applies only in the AI PDF answer layout with both panels shown. The splitter goes to
    /// availableWidth × AiPdfProblemPaneRatio, clamped between the panels' minimum sizes. For a
    /// width of 1004 with a 4 px splitter, ratio 0.6 and minimums 100 and 200, that gives 600
    /// within [100, 800].
    /// </summary>
    private void ApplyAiPdfAnswerLayoutRatio()
    {
        if (!_isAiPdfAnswerLayout || splitContainer1 == null || splitContainer1.IsDisposed)
        {
            return;
        }

        try
        {
            if (splitContainer1.Panel1Collapsed || splitContainer1.Panel2Collapsed)
            {
                return;
            }

            int availableWidth = splitContainer1.ClientSize.Width - splitContainer1.SplitterWidth;
            if (availableWidth <= 0)
            {
                return;
            }

            int desiredDistance = (int)Math.Round(availableWidth * AiPdfProblemPaneRatio);
            int minDistance = Math.Max(0, splitContainer1.Panel1MinSize);
            int maxDistance = availableWidth - Math.Max(0, splitContainer1.Panel2MinSize);
            // If the two minimums cannot both fit, the splitter is left where it is rather than
            // forced to a distance SplitContainer would reject.
            if (maxDistance < minDistance)
            {
                return;
            }

            desiredDistance = Math.Max(minDistance, Math.Min(maxDistance, desiredDistance));
            // Assigning only on change avoids repeated layout passes, since this runs on every
            // resize.
            if (splitContainer1.SplitterDistance != desiredDistance)
            {
                splitContainer1.SplitterDistance = desiredDistance;
            }
        }
        catch
        {
        }
    }

    private void SplitContainer2_Resize(object sender, EventArgs e)
    {
        ApplySplitRatio();
    }

    /// <summary>
    /// Places the splitter at the container's height times splitRatio, truncated; a height of 500
    /// with ratio 0.3 gives 150. Values the container rejects during layout are swallowed.
    /// </summary>
    void ApplySplitRatio()
    {
        try
        {
            splitContainer2.SplitterDistance = (int)(splitContainer2.Height * splitRatio);
        }
        catch
        {

        }
    }


    /// <summary>
    /// 사용 중인 모든 리소스를 정리합니다.
    /// </summary>
    /// <param name="disposing">관리되는 리소스를 삭제해야 하면 true이고, 그렇지 않으면 false입니다.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

}
}
