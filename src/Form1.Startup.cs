/*
 * Runs the main form's startup. It decides whether any lesson material is present, waits a short
 * grace period for PDF Class evidence, and ends the process when none appears. When material
 * exists, it maximizes the form and resets the clfend registry flag. Control then goes to the
 * shared unzip, folder, setup, internet tab and executable sequence, to the PDF Class web host
 * setup, or to the frmDown download form. Afterwards it extracts sample files when a zip sits
 * under the user profile. Two helpers sit beside it: one fetches a page and returns a cleaned
 * title, and the other ends the oldest windowless process of a given name in the current session.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Drawing.Text;
using PdfSharpCore.Pdf.IO;
using PdfiumViewer;
using System.Windows.Forms.VisualStyles;
using HtmlAgilityPack;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.IO.Pipes; // PipeDirection
using System.Resources;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;
using System.Diagnostics.Eventing.Reader;
using System.IO.Compression;


namespace renraNor
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// As an async void event handler, it returns to the caller at its first await that does
        /// not complete at once, and the rest continues later on the UI thread.
        /// </summary>
        private async void Form1_Load(object sender, EventArgs e)
        {
            LogPdfClassUiState("Form1_Load:entry");

            // The resize handlers are attached before the initial ratios are applied, so later
            // size changes keep the same split proportions.
            this.splitContainer2.Resize += new EventHandler(SplitContainer2_Resize);
            this.splitContainer1.Resize += new EventHandler(SplitContainer1_Resize);
            this.ApplySplitRatio();
            ApplyAiPdfAnswerLayoutRatio();

            // Both flags are assigned here, before they are logged and tested. With
            // forceDisabledHomeworkMode set to true, the grace check below depends only on the two
            // zip flags and the two PDF checks.
            checkhomeworkOk = false;
            forceDisabledHomeworkMode = true;

            bool firstPdfOnly = IsFirstPdfClassEmptyLaunch();
            bool pdfEvidence = HasPdfClassStartupEvidence();
            PdfClassDebugLog.Write(
                "Form1_Load conditions: firstPdfOnly=" + firstPdfOnly
                + ", pdfEvidence=" + pdfEvidence
                + ", checkhomework=" + checkhomeworkOk
                + ", checkcloud=" + checkbranelixOk
                + ", checkclfzip=" + checkclfzipOk
                + ", conInternet=" + (conInternet ?? "<null>"));

            // The grace wait starts only when all four sources of material are absent. For
            // example, checkclfzipOk being true skips it entirely and goes straight on to the
            // branches below.
            if (forceDisabledHomeworkMode
                && !checkclfzipOk
                && !checkbranelixOk
                && !firstPdfOnly
                && !pdfEvidence)
            {
                PdfClassDebugLog.Write("No legacy lesson files. Waiting for PDF Class startup evidence before exit.", null);
                // The wait lasts up to 8 seconds. The first-launch check is repeated afterwards,
                // and both locals are overwritten, so every later branch uses the post-wait
                // results.
                bool pdfEvidenceAfterGrace = await WaitForPdfClassStartupEvidenceAsync(TimeSpan.FromSeconds(8));
                bool firstPdfOnlyAfterGrace = IsFirstPdfClassEmptyLaunch();
                PdfClassDebugLog.Write(
                    "PDF startup grace completed. firstPdfOnly="
                    + firstPdfOnlyAfterGrace
                    + ", pdfEvidence="
                    + pdfEvidenceAfterGrace);

                firstPdfOnly = firstPdfOnlyAfterGrace;
                pdfEvidence = pdfEvidenceAfterGrace;

                if (!firstPdfOnly && !pdfEvidence)
                {
                    PdfClassDebugLog.Write("No lesson material confirmed after startup grace. Closing renraNor.", null);
                    NotificationForm.ShowNotificationFormAtMousePosition("받은 수업 자료가 없습니다.");
                    // endReg is awaited before the 4 second delay, which leaves the notification
                    // on screen before Environment.Exit ends the whole process.
                    await endReg();
                    await Task.Delay(4000);
                    Environment.Exit(0);
                    return;
                }
            }

            // The form is made fully opaque and maximized only after the exit check has passed.
            this.Opacity = 1;
            this.WindowState = FormWindowState.Maximized;

            // CreateSubKey opens the key under the current user or creates it, and returns it
            // writable.
            RegistryKey regKey =
                Registry.CurrentUser.CreateSubKey(@"Software\bratania");

            // Convert.ToString turns a missing value into an empty string, so only an explicit "1"
            // hides btnMinimize.
            string inClass = Convert.ToString(regKey.GetValue("inClass"));
            if (inClass == "1")
            {
                btnMinimize.Visible = false;
            }

            regKey.Dispose();
            regKey =
                Registry.CurrentUser.CreateSubKey(@"Software\bratania");

            // clfend is written as the string "0" on every start that gets this far.
            regKey.SetValue("clfend", "0");
            regKey.Dispose();

            EXE_YN = true;

            if (checkhomeworkOk == true)
            {
                new xmlWrite().a1_count();

                btnSendBook.Text = "제출한과제(" + frm_a1_count + ")";

                if (checkTeacheridOk == true)
                {
                    if (checkBookFolderNameOk == true)
                    {
                        // This test repeats both outer checks, so in practice b1Ok alone decides
                        // between asking the user and continuing directly.
                        if (checkTeacheridOk == true && checkBookFolderNameOk == true && b1Ok == true)
                        {
                            DialogResult dr =
                                MessageBox.Show(
                                    "예전에 다운로드 받은 수업이 있습니다. 기존 수업을 계속 진행하시겠습니까?\n아니요를 선택하시면 이전 자료는 지워지고\n새로운 과제를 다운받아서 수업을 진행합니다.",
                                    Program.programName,
                                    MessageBoxButtons.YesNo);

                            // Yes keeps the earlier material. b1 is cleared first, then the same
                            // unzip, FolderWrite, FirstSet, OpenInternetTab, ExeCall order runs as
                            // in the other branches.
                            if (dr == DialogResult.Yes)
                            {
                                new xmlWrite().xmlb1_nullEdit();

                                await UnZipFile();
                                FolderWrite();
                                FirstSet();
                                OpenInternetTab();
                                await ExeCall();
                            }
                            else
                            {
                                // No discards the earlier material. The book XML is edited, b1 is
                                // cleared and the files are moved, all before the teacher ID is
                                // confirmed.
                                new xmlWrite().xmlBookEdit();

                                new xmlWrite().xmlb1_nullEdit();

                                new fileUtil().fileDelMove();

                                DialogResult dr2 =
                                    MessageBox.Show(
                                        "현재 연결된 선생님ID는 " + TeacherID + "이(가) 맞습니까?",
                                        Program.programName,
                                        MessageBoxButtons.YesNo);

                                if (dr2 == DialogResult.Yes)
                                {
                                    // The main form is only hidden, not closed, so it stays alive
                                    // while the modeless download form is shown.
                                    Hide();
                                    new frmDown(TeacherID).Show();
                                }
                                else
                                {
                                    Hide();
                                    // Clearing TeacherID opens the download form without a preset
                                    // teacher. The return skips the branelix zip check below.
                                    TeacherID = null;
                                    new frmDown(TeacherID).Show();
                                    return;
                                }
                            }
                        }
                        else
                        {
                            await UnZipFile();
                            FolderWrite();
                            FirstSet();
                            OpenInternetTab();
                            await ExeCall();
                        }
                    }
                    else
                    {
                        Hide();
                        new frmDown(TeacherID).Show();
                    }
                }
                else
                {
                    Hide();
                    new frmDown(TeacherID).Show();
                }
            }
            else
            {
                // Only this branch is guarded. A failure shows a notification, ends registration
                // and exits after 4 seconds.
                try
                {
                    if (checkbranelixOk == true)
                    {
                        await UnZipFile();
                        FolderWrite();
                        FirstSet();
                        OpenInternetTab();
                        await ExeCall();
                    }
                    else if (checkclfzipOk == true)
                    {
                        await UnZipFile();
                        FolderWrite();
                        FirstSet();
                        OpenInternetTab();
                        await ExeCall();
                    }
                    else if (firstPdfOnly)
                    {
                        // During Load the form may not be visible yet, so Show is called
                        // explicitly before the web host is set up.
                        if (!this.Visible)
                        {
                            this.Show();
                        }

                        this.WindowState = FormWindowState.Maximized;
                        // panelweb is made visible before WebSetup is awaited. The internet-only
                        // lesson condition is applied only after setup completes.
                        panelweb.Visible = true;

                        LogPdfClassUiState("Form1_Load:firstPdf-before-WebSetup");
                        PdfClassDebugLog.Write("First empty PDF Class launch: initializing final WebSetup host before PDF command flush.", null);

                        await this.WebSetup();
                        this.ApplyPdfClassInternetOnlyLessonCondition();

                        LogPdfClassUiState("Form1_Load:firstPdf-after-WebSetup");
                        PdfClassDebugLog.Write(
                            "First empty PDF Class launch: internet lesson tab selected. outerTab="
                            + (this.tabControl1.SelectedTab?.Text ?? "<null>")
                            + ", innerTabCount="
                            + (this.tabControl?.TabPages.Count ?? -1));

                        // Activate and Focus bring the maximized form to the front for the first
                        // PDF Class launch.
                        this.Activate();
                        this.Focus();
                    }
                    else
                    {
                        // Load runs inside the first Show, which makes the form visible after it
                        // returns, so the hide is queued to run after that.
                        BeginInvoke(new Action(Hide));
                        new frmDown(TeacherID).Show();
                    }
                }
                catch (Exception ex)
                {
                    // The notification is placed at the form's Location. It is followed by the
                    // same endReg, 4 second delay and exit sequence as the no-material path.
                    NotificationForm.ShowNotification(
                        "수업 파일을 정상적으로 받지 못했습니다.",
                        this.Location);

                    await endReg();
                    await Task.Delay(4000);
                    Environment.Exit(0);
                }
            }

            // The path is built from the user profile folder, not the Downloads folder. For
            // example it becomes <profile>\branelix\files.zip. This check runs after every branch
            // that did not return or exit.
            string userProfileDir =
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            string filePath =
                Path.Combine(userProfileDir, "branelix", "files.zip");

            // Sample extraction runs only when the zip exists; otherwise startup ends here.
            if (File.Exists(filePath))
            {
                await UnZipSampleFiles();
            }
        }

        /// <summary>
        /// Returns null on any failure: network errors, a missing title or an exception while
        /// parsing. A new HttpClient is created for each call.
        /// </summary>
        private async Task<string> DownloadWebPageTitleAsync(string url)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    string html = null;

                    if (!url.StartsWith("http", System.StringComparison.OrdinalIgnoreCase))
                        url = "https://" + url;

                    try
                    {
                        html = await client.GetStringAsync(url);
                    }
                    catch (Exception ex)
                    {
                        if (url.StartsWith("https://"))
                        {
                            // http 로 재시도
                            url = "http://" + url.Substring(8);
                            try
                            {
                                html = await client.GetStringAsync(url);
                            }
                            catch
                            {
                                return null;
                            }
                        }
                    }

                    if (html == null)
                        return null;

                    // HtmlAgilityPack 사용
                    HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
                    doc.LoadHtml(html);

                    // The XPath selects the first title element anywhere in the document, not only
                    // inside the head.
                    HtmlNode titleNode = doc.DocumentNode.SelectSingleNode("//title");
                    if (titleNode != null)
                    {
                        // Whitespace is collapsed before special characters are removed, so a
                        // removal can leave a double space. For example "A &amp;\n B" decodes to
                        // "A &\n B", collapses to "A & B" and ends as "A  B".
                        string title = titleNode.InnerText.Trim();
                        title = System.Web.HttpUtility.HtmlDecode(title); // HTML 엔티티 변환
                        title = Regex.Replace(title, @"\s+", " "); // 연속된 공백 제거
                        // Word characters, whitespace, hyphen, period, comma, semicolon, colon,
                        // apostrophe, double quote, exclamation and question marks and parentheses
                        // are kept. Every other run of characters is removed.
                        title = Regex.Replace(title, @"[^\w\s\-.,;:'""!?()]+", ""); // 불필요한 특수문자 제거
                        return title;
                    }

                    // A page without a title element yields null rather than an empty string.
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// The method contains no await, so all of its work runs synchronously before the returned
        /// task completes.
        /// </summary>
        static async Task killProcessFromName(string processName)
        {
            // Only processes in the caller's own session are considered, so same-named processes
            // in other user sessions are never touched.
            int currentSessionId = Process.GetCurrentProcess().SessionId;

            // 1. 같은 이름의 프로세스 목록을 가져옴
            Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName));

            // 2. 같은 Session ID에서 실행된 프로세스 필터링
            processes = processes.Where(p => p.SessionId == currentSessionId).ToArray();

            // 3. 먼저 실행된 프로세스 찾기
            Process oldestProcess = processes.OrderBy(p => p.StartTime).FirstOrDefault();

            // 4. 먼저 실행된 프로세스를 종료
            if (oldestProcess != null)
            {
                // The process is looked up again by id to read a current MainWindowHandle. A
                // process that has already exited is ignored, and one that cannot be ended by
                // the empty catch.
                Process proc;
                try { proc = Process.GetProcessById(oldestProcess.Id); } catch (ArgumentException) { return; }
                // MainWindowHandle is zero when the process has no main window, so a process that
                // is showing a window is left running.
                if (proc.MainWindowHandle == IntPtr.Zero)
                {
                    try
                    {
                        proc.Kill();
                        // WaitForExit has no timeout, so the caller blocks until the killed
                        // process has actually exited.
                        proc.WaitForExit();
                    }
                    catch
                    {

                    }
                }
            }
        }

    }
}
