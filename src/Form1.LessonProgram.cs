/*
 * Runs the lesson side of the main form. It handles messages from the embedded AI class page,
 * points the PDF viewer at a book or a question page, and starts and tracks an external sample
 * program such as an editor or the Python IDLE shell. A launch goes through OpenProgram or
 * SampleProgramCall. After that, RecordProgramProcesses writes the matching same-session processes
 * to txtPid.txt, SplitTxt reads a pid back into txt_pid and the registry, and CheckWindow resizes
 * the form and polls for about 100 seconds. KillProcess undoes a launch using txt_pid or the
 * registry value exe_txt_pid. State is shared through the fields conExe, conSam, conPdf and
 * txt_pid, through the per-user key Software\clfplatform, and through files under local
 * application data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;
using System.Xml.XPath;
using WinFormsApp17;
using Microsoft.Web.WebView2.WinForms;
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;
using System.Web;

namespace renraNor
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Win32 EnableMenuItem flags. MF_BYCOMMAND and MF_ENABLED are both zero, so OR-ing them in
        /// changes nothing, and only MF_GRAYED decides whether the system menu item is greyed.
        /// </summary>
        private const uint MF_BYCOMMAND = 0x0;
        private const uint MF_ENABLED = 0x0;
        private const uint MF_GRAYED = 0x1;

        /// <summary>
        /// Dispatches on the message's "type" field, compared case-insensitively. It handles two
        /// kinds: "AIClass.submitResult" and "AIClass.goPdfQuestion". Any other type, malformed
        /// JSON or thrown exception ends the handler without effect.
        /// </summary>
        private void AIClass_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // WebMessageAsJson is the posted value serialized as JSON. A page that posts a
                // plain string therefore arrives as a JSON string literal and is dropped by the
                // object check below.
                string json = e.WebMessageAsJson;
                if (string.IsNullOrWhiteSpace(json)) return;

                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return;

                string type = "";
                // A "type" that is not a JSON string makes GetString throw. The outer catch then
                // swallows it and the message is ignored.
                if (root.TryGetProperty("type", out var typeEl)) type = typeEl.GetString() ?? "";

                if (string.Equals(type, "AIClass.submitResult", StringComparison.OrdinalIgnoreCase))
                {
                    System.Text.Json.JsonElement payloadEl;
                    // Without a "payload" property, the whole root object is treated as the
                    // payload, including its "type" field.
                    payloadEl = root.TryGetProperty("payload", out var payloadProp) ? payloadProp : root;

                    string payloadJson = payloadEl.GetRawText();
                    // The outbox file is written first. If marking fails afterwards, the answer is
                    // still saved.
                    SaveAIClassOutbox(payloadJson);

                    try
                    {
                        string activityId = "default";
                        if (payloadEl.ValueKind == System.Text.Json.JsonValueKind.Object
                            && payloadEl.TryGetProperty("activityId", out var aidEl))
                        {
                            // A non-string activityId throws into the inner catch, so the
                            // localStorage mark is skipped. A JSON null or a missing property
                            // gives "default" instead.
                            activityId = aidEl.GetString() ?? "default";
                        }

                        MarkAIClassSubmitted(activityId);
                    }
                    catch { }
                }
                else if (string.Equals(type, "AIClass.goPdfQuestion", StringComparison.OrdinalIgnoreCase))
                {
                    System.Text.Json.JsonElement payloadEl;
                    payloadEl = root.TryGetProperty("payload", out var payloadProp) ? payloadProp : root;

                    // Defaults when the payload lacks page or y, or holds unreadable values: page
                    // 1, y 0.
                    int page = 1;
                    double y = 0;

                    if (payloadEl.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        if (payloadEl.TryGetProperty("page", out var pageEl))
                            page = ReadInt(pageEl, 1);
                        if (payloadEl.TryGetProperty("y", out var yEl))
                            y = ReadDouble(yEl, 0);
                    }

                    MovePdfQuestion(page, y);
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads an integer from a JSON number or a numeric string. For example, 4 and "4" both
        /// give 4, while 4.5, "x" or true give fallback.
        /// </summary>
        private int ReadInt(System.Text.Json.JsonElement el, int fallback)
        {
            try
            {
                if (el.ValueKind == System.Text.Json.JsonValueKind.Number && el.TryGetInt32(out var n)) return n;
                if (el.ValueKind == System.Text.Json.JsonValueKind.String && int.TryParse(el.GetString(), out var s)) return s;
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Same as ReadInt for doubles. A string goes through double.TryParse with the current
        /// culture, so "2.5" and "2,5" may parse differently depending on the machine's locale.
        /// </summary>
        private double ReadDouble(System.Text.Json.JsonElement el, double fallback)
        {
            try
            {
                if (el.ValueKind == System.Text.Json.JsonValueKind.Number && el.TryGetDouble(out var n)) return n;
                if (el.ValueKind == System.Text.Json.JsonValueKind.String && double.TryParse(el.GetString(), out var s)) return s;
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Sets a localStorage flag in each of the three web views. A view that is null or not yet
        /// initialized is skipped. For activity "q1" the key becomes AIClass.submitted.q1 with
        /// value '1'.
        /// </summary>
        private void MarkAIClassSubmitted(string activityId)
        {
            try
            {
                // The id is escaped because it is spliced into a single-quoted JavaScript string.
                string js = "try{localStorage.setItem('AIClass.submitted." + EscapeJs(activityId) + "','1');}catch(e){}";
                var targets = new[] { webView21, webView23, webView2ToolHtml };
                foreach (var w in targets)
                {
                    // The script call is not awaited, so a failure inside the page does not reach
                    // this catch.
                    try { if (w?.CoreWebView2 != null) w.CoreWebView2.ExecuteScriptAsync(js); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes one submission as a UTF-8 JSON file in
        /// %LOCALAPPDATA%\AIClassStudent\aiclass_outbox and shows a notification for success or
        /// failure.
        /// </summary>
        private void SaveAIClassOutbox(string payloadJson)
        {
            try
            {
                string baseDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AIClassStudent",
                    "aiclass_outbox"
                );
                Directory.CreateDirectory(baseDir);
                // File names are a local timestamp down to milliseconds plus a GUID. They sort by
                // submission time, and two saves in the same millisecond still get distinct names.
                string name = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N") + ".json";
                File.WriteAllText(Path.Combine(baseDir, name), payloadJson, Encoding.UTF8);
                NotificationForm.ShowNotification("답안 제출됨", this.Location);
            }
            catch
            {
                try { NotificationForm.ShowNotification("답안 제출 저장 실패", this.Location); } catch { }
            }
        }

        private void MovePdfQuestion(int page, double y)
        {
            try
            {
                // Nothing happens when no PDF is configured or the PDF view is missing.
                if (string.IsNullOrWhiteSpace(conPdf) || webView22 == null) return;
                if (page <= 0) page = 1;

                // A conPdf containing "htt" anywhere is taken as a URL. Any other value is joined
                // to sourceFolder, so a relative "book.pdf" becomes sourceFolder\book.pdf.
                string pdfPath = conPdf.Contains("htt", StringComparison.OrdinalIgnoreCase) ? conPdf : Path.Combine(sourceFolder, conPdf);
                string pdfSource = pdfPath.Contains("htt", StringComparison.OrdinalIgnoreCase) ? pdfPath : new Uri(pdfPath).AbsoluteUri;
                // For page 3 the viewer is sent to the PDF's URI followed by "#page=3". A page of
                // 0 or less is clamped to 1 above.
                webView22.Source = new Uri(pdfSource + "#page=" + page.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Backslashes are doubled first so the backslashes added for quotes are not doubled again.
        /// For example, a'b\c becomes a\'b\\c, and line breaks are removed.
        /// </summary>
        private string EscapeJs(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// CoreWebView2 is null until EnsureCoreWebView2Async finishes, so the await must come
        /// before the mapping. The navigation target is SAFE_ORIGIN, a slash and fileName.
        /// </summary>
        private async Task MapAndNavigateAsync(Microsoft.Web.WebView2.WinForms.WebView2 web, string folderPath, string fileName)
        {
            if (web == null) return;
            await web.EnsureCoreWebView2Async();
            web.CoreWebView2.SetVirtualHostNameToFolderMapping(VHOST, folderPath, CoreWebView2HostResourceAccessKind.Allow);
            web.CoreWebView2.Navigate(SAFE_ORIGIN + "/" + fileName);
        }
        /// <summary>
        /// Runs after every completed navigation of webView21. It writes a fixed value into the
        /// input whose placeholder matches the quoted text.
        /// </summary>
        private async void WebView21_NavigationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            string script = "document.querySelector('input[placeholder=\"클래스 코드를 입력하세요.\"]').value = '원하는값';";

            await webView21.CoreWebView2.ExecuteScriptAsync(script);
        }

        private async void OpenBook()
        {
            // 비동기로 CoreWebView2 초기화
            await webView22.EnsureCoreWebView2Async();
            // Only the first three characters are checked for "htt", so conPdf needs at least
            // three characters or Substring throws.
            if (conPdf.Substring(0, 3).Contains("htt", StringComparison.OrdinalIgnoreCase))
            {
                webView22.Source = new Uri(conPdf);
            }
            else
            {
                // sourceFolder and conPdf are joined without a separator, so sourceFolder has to
                // end with one. #view=FitH asks the viewer to fit the page width.
                webView22.Source = new Uri("file://" + sourceFolder + conPdf + "#view=FitH");
            }
            webView22.CoreWebView2.NewWindowRequested += CoreWebView22_NewWindowRequested;
        }

        /// <summary>
        /// Starts conExe with the sample file from %USERPROFILE%\cloudplatform\conSam as its quoted
        /// argument, and records conSam in the registry as samplePath.
        /// </summary>
        private async Task SampleProgramOpen() // Hwp, Word 등..
        {
            // Takes the text after the last backslash, so C:\Tools\app.exe gives app.exe. A path
            // without a backslash is used whole.
            string exe_file = conExe.Substring(conExe.LastIndexOf('\\') + 1);
            string? sPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string platformPath = Path.Combine(sPath, "cloudplatform");
            string sampleFile = platformPath + @"\" + conSam;

            using (RegistryKey? key = Registry.CurrentUser.CreateSubKey(@"Software\clfplatform"))
                key.SetValue("samplePath", conSam);

            Process myProcess = new();

            // For the Python case, the previously tracked process is killed before IDLE starts.
            // Other programs only reset txt_pid.
            if (exe_file == "pythonw.exe")
            {
                await KillProcess(txt_pid);
                txt_pid = 0;
                string idle_Folder = conExe.Substring(0, conExe.LastIndexOf('\\'));
                string idle_path = idle_Folder + @"\Lib\idlelib\idle.pyw";
                string execute_name = platformPath + @"\new.py";

                // The file name itself carries the quoted IDLE script, the -i flag and new.py.
                // Together with Arguments, this forms one command line: interpreter, idle.pyw, -i,
                // new.py, then the sample file.
                myProcess.StartInfo.FileName = conExe + @""" """ + idle_path + @""" ""-i"" """ + execute_name;
                myProcess.StartInfo.Arguments = $@"""{sampleFile}""";
                myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                myProcess.Start();
            }
            else
            {
                txt_pid = 0;
                myProcess.StartInfo.FileName = conExe;
                myProcess.StartInfo.Arguments = $@"""{sampleFile}""";
                myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                myProcess.Start();
            }
        }

        /// <summary>
        /// Kills the previous program, opens the sample, then finds and records the new process.
        /// </summary>
        private async void SampleProgramCall() // hwp, word 등 실행
        {
            try
            {
                // The text after the last comma of conSam decides the kill. "lesson.hwp,ent" skips
                // it, while anything else, or a conSam without a comma, leads to a kill.
                if (conSam.Substring(conSam.LastIndexOf(',') + 1) != "ent")
                {
                    if (txt_pid == 0)
                    {
                        // A txt_pid of 0 means no pid is tracked locally, so cloud_txt_pid is
                        // killed instead.
                        await KillProcess(cloud_txt_pid);
                    }
                    else
                    {
                        await KillProcess(txt_pid);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            await SampleProgramOpen();
            // Arduino is looked up as javaw.exe, so the pid search and txtPid.txt list javaw
            // processes.
            string exe_file = conExe.Substring(conExe.LastIndexOf('\\') + 1);
            if (exe_file == "arduino.exe")
            {
                exe_file = "javaw.exe";
            }

            string imageName = exe_file.Substring(0, exe_file.LastIndexOf('.'));
            string search_exe = imageName;
            if (imageName == "arduino")
                search_exe = "javaw";

            SampleProcessSearch(exe_file, search_exe);
        }

        /// <summary>
        /// Async void, so callers continue before the pid file is written and the window check
        /// starts.
        /// </summary>
        private async void SampleProcessSearch(string exeFile, string searchExe)
        {
            // Order matters: RecordProgramProcesses writes txtPid.txt, SplitTxt reads it, and only then
            // does the window check start.
            await RecordProgramProcesses(exeFile);
            SplitTxt(exeFile);
            RunCheckWindow();
        }

        private async Task SampleProgramExec(string conExe1)
        {
            string exe_file = conExe.Substring(conExe.LastIndexOf('\\') + 1);
            if (exe_file == "arduino.exe")
            {
                exe_file = "javaw.exe";
            }

            // Not read further: as in SampleProgramCall, a name without a '.' makes Substring throw.
            string imageName = exe_file.Substring(0, exe_file.LastIndexOf('.'));

            // The tracked pid is killed before OpenProgram, so OpenProgram's running check
            // normally finds no earlier instance.
            await KillProcess(txt_pid);
            await OpenProgram(conExe);
        }

        /// <summary>
        /// Starts conExe1 only when no process with the same image name runs in this session. If
        /// one is already running, it just restarts the window check.
        /// </summary>
        private async Task OpenProgram(string conExe1)
        {
            await NoHandleProcessCheck(conExe1);

            string exe_file = conExe.Substring(conExe.LastIndexOf('\\') + 1);
            if (exe_file == "arduino.exe")
            {
                exe_file = "javaw.exe";
            }

            string imageName = exe_file.Substring(0, exe_file.LastIndexOf('.'));
            string search_exe = imageName;
            if (imageName == "arduino")
                search_exe = "javaw";

            // Only processes in the current logon session count, so another user's copy on the
            // same machine does not block a launch.
            var candidates = Process.GetProcessesByName(search_exe);
            int currentSessionId = Process.GetCurrentProcess().SessionId;
            List<Process> running = candidates
                                    .Where(p => p.SessionId == currentSessionId)
                                    .ToList();

            bool isRunning = running.Any();

            if (!isRunning)
            {
                var myProcess = new Process();

                // The Python branch starts IDLE with new.py. Both branches pass the sample file as
                // a quoted argument when conSam is set, or no argument when it is null or empty.
                if (exe_file == "pythonw.exe")
                {
                    string idle_Folder = conExe1.Substring(0, conExe1.LastIndexOf('\\'));
                    string idle_path = idle_Folder + @"\Lib\idlelib\idle.pyw";

                    string? sPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    string platformPath = Path.Combine(sPath, "cloudplatform", "new.py");
                    string execute_name = platformPath;


                    if (conSam != null && conSam != "")
                    {
                        sPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                        platformPath = Path.Combine(sPath, "cloudplatform");
                        string sampleFile = Path.Combine(platformPath, conSam);
                        myProcess.StartInfo.Arguments = $@"""{sampleFile}""";
                    }
                    else
                    {
                        myProcess.StartInfo.Arguments = "";
                    }

                    myProcess.StartInfo.FileName = conExe1 + @""" """ + idle_path + @""" ""-i"" """ + execute_name;
                }
                else
                {
                    if (conSam != null && conSam != "")
                    {
                        string? sPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                        string platformPath = Path.Combine(sPath, "cloudplatform");
                        string sampleFile = Path.Combine(platformPath, conSam);
                        myProcess.StartInfo.Arguments = $@"""{sampleFile}""";
                    }
                    else
                    {
                        myProcess.StartInfo.Arguments = "";
                    }

                    myProcess.StartInfo.FileName = conExe1;
                }
                myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Normal;

                // Cuts FileName at the first ".exe" to get the executable path, which also works
                // for the composite Python file name. For example, C:\Py\pythonw.exe"
                // "C:\Py\Lib\idlelib\idle.pyw... gives C:\Py\pythonw.exe.
                string path = myProcess.StartInfo.FileName;
                int exeIndex = path.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (exeIndex != -1)
                {
                    string cleanPath = path.Substring(0, exeIndex + 4);
                    if (!File.Exists(cleanPath))
                    {
                        NotificationForm.ShowNotification("해당 프로그램이 컴퓨터에 존재하지 않습니다. 프로그램과 경로를 확인하고 다시 실행해 주세요.", this.Location);
                        return;
                    }
                }
                else
                {
                    NotificationForm.ShowNotification("실행 파일 경로가 올바르지 않습니다. 확인 후 다시 시도해 주세요.", this.Location);
                    return;
                }

                try
                {
                    // If the start fails, a notification is shown and no pid is recorded.
                    myProcess.Start();
                }
                catch
                {
                    NotificationForm.ShowNotification("해당 프로그램을 실행할 수 없습니다. 프로그램과 경로를 확인하고 다시 실행해 주세요.", this.Location);
                    return;
                }
                // Named arguments: a is the exe name used for the pid file. b is passed but not
                // read by ProcessSearch.
                ProcessSearch(a: exe_file, b: search_exe);
            }
            else
            {
                RunCheckWindow();
            }
        }

        /// <summary>
        /// Same sequence as SampleProcessSearch, with a 100 ms message-pumping pause between
        /// writing and reading the pid file.
        /// </summary>
        private async void ProcessSearch(string a, string b)
        {
            await RecordProgramProcesses(a);
            Delay(100);
            SplitTxt(a);
            RunCheckWindow();
        }

        /// <summary>
        /// GetSystemMenu with false returns the window's own system menu. Greying SC_CLOSE disables
        /// the title-bar close button, and passing true enables it again.
        /// </summary>
        private static void SetCloseButtonEnabled(IntPtr windowHandle, bool enabled)
        {
            IntPtr systemMenuHandle = GetSystemMenu(windowHandle, false);
            EnableMenuItem(systemMenuHandle, SC_CLOSE, MF_BYCOMMAND | (enabled ? MF_ENABLED : MF_GRAYED));
        }

        private static void SetMinimizeButtonEnabled(IntPtr windowHandle, bool enabled)
        {
            IntPtr systemMenuHandle = GetSystemMenu(windowHandle, false);
            EnableMenuItem(systemMenuHandle, SC_MINIMIZE, MF_BYCOMMAND | (enabled ? MF_ENABLED : MF_GRAYED));
        }

        /// <summary>
        /// Timer from the most recent CheckWindow call. It is kept so the next call can dispose it
        /// when it installs a replacement.
        /// </summary>
        private System.Windows.Forms.Timer _checkWindowTimer;

        /// <summary>
        /// Runs CheckWindow on a pool thread so its Thread.Sleep calls do not block the UI.
        /// CheckWindow marshals its UI work back with Invoke.
        /// </summary>
        public async void RunCheckWindow()
        {
            // 별도의 스레드에서 CheckWindow 실행
            await Task.Run(() => CheckWindow());
        }

        /// <summary>
        /// Polls 200 times at 500 ms intervals, about 100 seconds in total. The first pass installs
        /// the button timer and sizes the form, and every pass force-kills pythonw. EXE_YN is reset
        /// only if all passes finish.
        /// </summary>
        public void CheckWindow()
        {
            bool timerStarted = false;
            int sizeApplied = 0;
            bool pythonLeft = false;

            for (int i = 0; i < 200; i++)
            {
                // From pass 170, about 85 seconds in, each pass tries to close an open frmExam
                // form.
                if (i >= 170)
                {
                    try
                    {
                        CloseExamForm();
                    }
                    catch
                    {

                    }
                }

                // Invoke needs a created handle. Before the handle exists, setup is skipped and
                // retried on the next pass.
                if (IsHandleCreated)
                {
                    Invoke(new Action(() =>
                    {
                        if (timerStarted == false)
                        {
                            // Created only once per CheckWindow call. Every 10 s it re-enables the
                            // close and minimize buttons. It replaces an earlier call's timer,
                            // which is disposed, so one timer runs.
                            var timer = new System.Windows.Forms.Timer();
                            timer.Interval = 10000; 

                            timer.Tick += (sender, e) =>
                            {
                                SetCloseButtonEnabled(Handle, true);
                                SetMinimizeButtonEnabled(Handle, true);
                            };
                            timer.Start();
                            _checkWindowTimer?.Dispose();
                            _checkWindowTimer = timer;
                            timerStarted = true;
                        }

                        // The form is capped at 1280 by 800 and centred in the primary working
                        // area. On a 1920 by 1040 area it gets 1280 by 800 at offset (320, 120)
                        // from the area's origin.
                        if (sizeApplied == 0)
                        {
                            Rectangle bounds = Screen.PrimaryScreen.WorkingArea;

                            if (bounds.Width > 1280)
                            {
                                Width = 1280;
                            }
                            else
                            {
                                Width = bounds.Width;
                            }

                            if (bounds.Height > 800)
                            {
                                Height = 800;
                            }
                            else
                            {
                                Height = bounds.Height;
                            }


                            Location = new Point(bounds.X + (bounds.Width - Width) / 2, bounds.Y + (bounds.Height - Height) / 2);
                            MaximizeBox = false;
                            sizeApplied = 1;
                        }
                    }));
                }

                // Sleeps on the worker thread, not the UI thread, because CheckWindow runs inside
                // Task.Run.
                Thread.Sleep(500); // 0.5초 대기

                try
                {
                    Invoke(new Action(() =>
                    {
                        // The count is not filtered by session, so any pythonw process on the
                        // machine triggers the kill, and taskkill /IM ends every pythonw.exe it is
                        // allowed to end.
                        if (Process.GetProcessesByName("pythonw").Count() > 0)
                        {
                            pythonLeft = true;
                        }

                        if (pythonLeft)
                        {
                            pythonLeft = false;
                            Process.Start("taskkill", $"/F /IM pythonw.exe"); // pyhton은 윈도우창이없음.
                        }
                    }));
                }
                catch
                {
                    // Invoke throws once the form is closing or disposed, and the loop then exits
                    // without resetting EXE_YN.
                    return;
                }
            }

            EXE_YN = false;
        }
        /// <summary>
        /// Busy-waits while pumping the UI message queue with DoEvents, so the form stays
        /// responsive. Delay(100) loops until the clock passes start plus 100 ms. Other UI events,
        /// including re-entrant clicks, can run during the wait.
        /// </summary>
        static DateTime Delay(int MS)
        {
            DateTime ThisMoment = DateTime.Now;
            TimeSpan duration = new TimeSpan(0, 0, 0, 0, MS);
            DateTime AfterWards = ThisMoment.Add(duration);

            while (AfterWards >= ThisMoment)
            {
                Application.DoEvents();
                ThisMoment = DateTime.Now;
            }

            return DateTime.Now;
        }

        /// <summary>
        /// Reads txtPid.txt, written by WriteProcessInfoToFile with one line per process, oldest
        /// first. It stores the chosen pid in txt_pid and in the registry. A missing file, an empty
        /// file or a bad line lands in the catch, leaving txt_pid and the registry unchanged.
        /// </summary>
        private void SplitTxt(string exeFile)
        {
            try
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string pidFile = Path.Combine(localAppData, "CloudPlatForm", "txtPid.txt");
                var lines = File.ReadAllLines(pidFile);
                int trackedPid = GetPidFromLine(lines[0]);
                 if (trackedPid != 0)
                 {
                     txt_pid = trackedPid;
                 }

                 using RegistryKey? key = Registry.CurrentUser.CreateSubKey(@"Software\clfplatform");
                 key.SetValue("exe_txt_pid", trackedPid);

                 // Python은 두 번째 줄(index 1)을 다시 읽음
                 if (exeFile == "pythonw.exe")
                 {
                     // Python needs a second line. With only one pythonw process, lines[1] throws
                     // and the remaining registry writes are skipped.
                     var pythonPid = GetPidFromLine(lines[1]);
                     key.SetValue("exe_txt_pid_python", pythonPid);
                 }

                 // For these PDF programs the second-oldest process is tracked instead of the
                 // first, and it overwrites exe_txt_pid.
                 if (exeFile == "Hpdf.exe"||exeFile=="Acrobat.exe")
                 {
                     trackedPid = GetPidFromLine(lines[1]);
                     if (trackedPid != 0)
                     {
                         txt_pid = trackedPid;
                     }

                     key.SetValue("exe_txt_pid", trackedPid);
                 }

                // cloud_txt_pid is reset only when every earlier step succeeded.
                key.SetValue("cloud_txt_pid", 0);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Takes the last space-separated token as the pid. "Process name: notepad ID: 1234" gives
        /// 1234. A non-numeric token makes int.Parse throw to the caller.
        /// </summary>
        private static int GetPidFromLine(string line)
        {
            // 줄에서 마지막 단어를 가져옴
            string lastWord = line.Split(' ').Last();

            // 마지막 단어가 PID라고 가정하고 숫자로 변환함
            return int.Parse(lastWord);
        }

        /// <summary>
        /// Shows the sppython control for the Python case before the pid file is written.
        /// </summary>
        async Task RecordProgramProcesses(string exeFile)
        {
            if (exeFile == "pythonw.exe")
            {
                if (sppython.Visible != true)
                {
                    sppython.Visible = true;
                }
            }

            await WriteProcessInfoToFile(exeFile);
        }

        /// <summary>
        /// Overwrites txtPid.txt with the same-session processes named like exeFile without its
        /// extension, sorted by start time. The CloudPlatForm folder must already exist, because
        /// StreamWriter does not create it. An empty match leaves an empty file.
        /// </summary>
        static async Task WriteProcessInfoToFile(string exeFile)
        {
            var localappPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string pidFile = Path.Combine(localappPath, "CloudPlatForm", "txtPid.txt");
            string processName = Path.GetFileNameWithoutExtension(exeFile);
            int currentSessionId = Process.GetCurrentProcess().SessionId;

            using (StreamWriter writer = new(pidFile))
            {
                var candidates = Process.GetProcessesByName(processName);
                // StartTime can throw for processes whose details cannot be read. That exception
                // propagates out of the write.
                var running = candidates
                                .Where(p => p.SessionId == currentSessionId)
                                .OrderBy(p => p.StartTime)
                                .ToList();

                foreach (var process in running)
                {
                    await writer.WriteLineAsync($"Process name: {process.ProcessName} ID: {process.Id}");
                }
            }
        }

        /// <summary>
        /// frmExam창 종료
        /// </summary>
        static void CloseExamForm()
        {
            try
            {
                // Finds the form by its Name in Application.OpenForms. Nothing happens when no
                // such form is open.
                Form? f = Application.OpenForms["frmExam"];
                if (f != null)
                {
                    // Ensure the form is invoked on its owning thread if needed
                    if (f.InvokeRequired)
                    {
                        f.Invoke(new Action(() => f.Close()));
                    }
                    else
                    {
                        f.Close();
                    }
                }
            }
            catch
            {
            }
        }

        private void ResizeEmbeddedWindow()
        {
            // Sizes the window behind embeddedWindowHandle to panel2 at the panel's origin.
            MoveWindow(this.embeddedWindowHandle, 0, 0, this.panel2.Width, this.panel2.Height, true);

        }

        private async void BtnMinimize_Click(object sender, EventArgs e)
        {
            if (this.WindowState != FormWindowState.Minimized)
                this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
        }

        /// <summary>
        /// First asks the window behind programWindowHandle to close, waits 1 s, then kills the tracked
        /// pid if it belongs to this session. A pid of 0 means use exe_txt_pid from the registry.
        /// </summary>
        public async Task KillProcess(int txt_pid)
        {
            try
            {
                try
                {
                    // A pid of 0 sends WM_CLOSE to the embedded program window, waits one second
                    // for it to close, then kills the pid stored as exe_txt_pid.
                    if (txt_pid == 0)
                    {
                        try { SendMessage(this.programWindowHandle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero); } catch { }
                        try
                        {
                            await Task.Delay(1000);

                            int local_txt_pid;
                            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(@"Software\clfplatform");
                            // A missing value reads as "0". GetProcessById(0) then throws or
                            // returns a process outside reach, and either way the catch ends this
                            // branch.
                            local_txt_pid = int.Parse(Convert.ToString(key.GetValue("exe_txt_pid", "0")));

                            // 다른 세션(사용자)의 PID는 건드리지 않도록 방어
                            int currentSessionId = Process.GetCurrentProcess().SessionId;
                            // GetProcessById throws when the process has already exited, for
                            // example after WM_CLOSE worked. The empty catch treats that as done.
                            var targetProcess = System.Diagnostics.Process.GetProcessById(local_txt_pid);
                            if (targetProcess.SessionId == currentSessionId)
                            {
                                targetProcess.Kill();
                            }
                        }
                        catch
                        {

                        }

                    }
                    else
                    {
                        try { SendMessage(this.programWindowHandle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero); } catch { }

                        try
                        {
                            await Task.Delay(1000);

                            // 다른 세션(사용자)의 PID는 건드리지 않도록 방어
                            int currentSessionId = Process.GetCurrentProcess().SessionId;
                            var targetProcess = System.Diagnostics.Process.GetProcessById(txt_pid);
                            if (targetProcess.SessionId == currentSessionId)
                            {
                                targetProcess.Kill();
                            }
                        }
                        catch
                        {

                        }
                    }

                }
                catch
                {

                }
            }
            finally
            {
                // 추가 Kill: 같은 이미지명의 프로세스도 종료 (경로 상관없음) — 단, 현재 로그인 세션 한정
                int currentSessionId = Process.GetCurrentProcess().SessionId;
                // The finally block always runs. Every same-session process whose image name
                // matches conExe's file name, such as "hwp" for ...\hwp.exe, is killed regardless
                // of its path, with a 500 ms pause after each kill.
                string imageName = System.IO.Path.GetFileNameWithoutExtension(conExe);
                var candidates = System.Diagnostics.Process.GetProcessesByName(imageName);
                foreach (var p in candidates)
                {
                    try
                    {
                        if (p.SessionId == currentSessionId)
                        {
                            p.Kill();
                            await Task.Delay(500);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to kill process {p.Id}: {ex.Message}");
                    }
                }
            }
        }
        /// <summary>
        /// Deletes the WebView2 cache folders at most once every 30 days. The time of the last
        /// deletion is kept in %USERPROFILE%\cloudplatformviewer\cache.delete.
        /// </summary>
        public static async Task Kill_webview_cache()
        {
            // 캐시 폴더 보관 경로를 사용자 프로필 폴더의 cloudplatformviewer 에 사용자 전용으로 생성
            string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "cloudplatformviewer");
            var fpath = System.IO.Path.Combine(path, "cache.delete");

            if (!System.IO.Directory.Exists(path))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(path);
                }
                catch
                {

                }
            }

            // A missing or unparsable marker forces deletion. A marker that exists but cannot be
            // read leaves needsDeletion false.
            bool needsDeletion = false;

            // 파일이 존재하는지 확인하고, 마지막 삭제 후 30일 경과 여부 확인
            if (System.IO.File.Exists(fpath))
            {
                try
                {
                    string lastDeletionDate = System.IO.File.ReadAllText(fpath);
                    // The marker is written and parsed with the current culture's date format. If
                    // the culture changes between runs, the text may fail to parse and trigger
                    // deletion.
                    if (DateTime.TryParse(lastDeletionDate, out DateTime lastDate))
                    {
                        if ((DateTime.Now - lastDate).TotalDays >= 30) // 30일 경과 확인
                        {
                            needsDeletion = true;
                        }
                    }
                    else
                    {
                        needsDeletion = true;
                    }
                }
                catch
                {

                }
            }
            else
            {
                // 파일이 존재하지 않으면 삭제 필요
                needsDeletion = true;
            }

            if (needsDeletion)
            {
                // 캐시삭제
                string exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                // These are the Cache, Code Cache, GPUCache and MediaCache subfolders of the
                // default profile in the WebView2 user data folder, named after the executable
                // with ".WebView2" appended.
                var userDataFolders = new[]
                {
            exePath+".WebView2\\EBWebView\\Default\\Cache",
            exePath+".WebView2\\EBWebView\\Default\\Code Cache",
            exePath+".WebView2\\EBWebView\\Default\\GPUCache",
            exePath+".WebView2\\EBWebView\\Default\\MediaCache"
        };

                try
                {
                    // If any folder fails to delete, the loop stops and the marker is not
                    // rewritten, so the next call tries again.
                    foreach (var folder in userDataFolders)
                    {
                        if (Directory.Exists(folder))
                        {
                            Directory.Delete(folder, true);

                        }
                    }

                    // 삭제 완료 후 파일 업데이트
                    System.IO.File.WriteAllText(fpath, DateTime.Now.ToString());
                }
                catch (Exception)
                {
                }
                finally
                {
                    // The half-second wait runs only when a deletion was attempted, whether or not
                    // it succeeded.
                    await Task.Delay(500); // Optional delay for process
                }
            }
        }
    }
}
