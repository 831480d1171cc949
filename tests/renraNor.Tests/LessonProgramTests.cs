using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using WinFormsApp17;
using Xunit;

namespace renraNor.Tests
{
    /// <summary>
    /// The lesson program with its sample, the window buttons, the close guard and class end.
    /// The lesson program is a tiny native program built here under a name of its own: the code finds the
    /// program by its process name, and Mono names every managed process "mono-sgen".
    /// </summary>
    public class LessonProgramTests
    {
        private static readonly Lazy<string> Built = new Lazy<string>(Build);

        private static string Name => Path.GetFileNameWithoutExtension(Built.Value);

        // The program's copy in cloudplatformviewer; in Windows form (MONO_IOMAP reads it) a lesson names it where it lies.
        private static string Viewer => Path.Combine(TestHome.Profile, "cloudplatformviewer", Name + ".exe");

        private static string PidFile => Path.Combine(TestHome.LocalData, "CloudPlatForm", "txtPid.txt");

        [Fact]
        public void ProgramStartsWithSampleAndButtonsRestartOrMinimizeIt()
        {
            WithLesson("sample.txt", run =>
            {
                int first = WaitTracked(run, 0);
                Assert.Equal(Path.Combine(TestHome.Profile, "cloudplatformviewer", Name + ".exe"), run.Get<string>("conExe"));
                Assert.EndsWith("/cloudplatform/sample.txt", CmdLine(first));
                Assert.Equal("Process name: " + Name + " ID: " + first, File.ReadAllLines(PidFile).Single());
                Assert.Equal(first, TestHome.Clf().GetValue("exe_txt_pid"));
                // CheckWindow: at most 1280x800, centred. Once X reports the window, Mono without a window manager adds
                // its own frame estimate (a few pixels, a caption height), hence the slack.
                Rectangle area = Screen.PrimaryScreen.WorkingArea, bounds = Rectangle.Empty;
                var size = new Size(Math.Min(1280, area.Width), Math.Min(800, area.Height));
                Assert.True(Ui.WaitUntil(() => !run.Form.MaximizeBox));
                Thread.Sleep(300);
                Ui.Run(() => bounds = run.Form.Bounds);
                Assert.True(Math.Abs(bounds.Width - size.Width) <= 8 && Math.Abs(bounds.Height - size.Height) <= 8
                    && Math.Abs(bounds.X - (area.Width - size.Width) / 2) <= 8 && Math.Abs(bounds.Y - (area.Height - size.Height) / 2) <= 40, bounds + " in " + area);

                Click(run, "btnSam");
                int second = WaitTracked(run, first);
                Assert.False(Alive(first));
                Assert.EndsWith("/cloudplatform\\sample.txt", CmdLine(second));
                Assert.Equal("sample.txt", TestHome.Clf().GetValue("samplePath"));

                Click(run, "btnRestartProgram");
                int third = WaitTracked(run, second);
                Assert.False(Alive(second));
                Assert.EndsWith("/cloudplatform/sample.txt", CmdLine(third));

                Assert.Equal(FormWindowState.Minimized, Asked(run, () => run.Get<Button>("btnMinimize").PerformClick()));
            });
        }

        [Fact]
        public void SampleEndingInEntLeavesTheProgramAndAMissingProgramOnlyNotifies()
        {
            WithLesson("sample.txt,ent", run =>
            {
                int first = WaitTracked(run, 0);
                Click(run, "btnSam");
                Assert.True(Ui.WaitUntil(() => Running().Length == 2));
                Thread.Sleep(1500);
                Assert.True(Alive(first));
                Assert.Equal(first, run.Get<int>("txt_pid"));

                KillLeft();
                foreach (var (path, notice) in new[] { (".exe", "해당 프로그램이 컴퓨터에 존재하지 않습니다."), (".sh", "실행 파일 경로가 올바르지 않습니다.") })
                {
                    string exe = "/nowhere/" + Name + path;
                    Ui.Run(() => Priv.Set(run.Form, "conExe", exe));
                    Ui.Run(() => Priv.CallAsync(run.Form, "SampleProgramExec", exe));
                    Assert.True(Ui.WaitUntil(() => Notices().Any(n => n.StartsWith(notice))), notice);
                    Assert.Empty(Running());
                }
            });
        }

        [Fact]
        public void AProgramAlreadyRunningIsNotStartedAgain()
        {
            Process old = null, young = null;
            WithLesson("sample.txt", run =>
            {
                // The start ends the oldest window-less copy and finds the other one running.
                Assert.True(old.WaitForExit(10000));
                Assert.True(Ui.WaitUntil(() => !run.Form.MaximizeBox));
                Thread.Sleep(1500);
                Assert.Equal(new[] { young.Id }, Running());
            }, program: Viewer.Replace('/', '\\'), before: () =>
            {
                old = Process.Start(Viewer);
                Thread.Sleep(100);
                young = Process.Start(Viewer);
            });
        }

        [Fact]
        public void ProgramListPathWinsAndPidLinesPickTheTrackedProcess()
        {
            string listed = Path.Combine(TestHome.Profile, "lp9bin", Name + ".exe");
            WithLesson("sample.txt", run =>
            {
                WaitTracked(run, 0);
                Assert.Equal(listed, run.Get<string>("conExe"));
                Ui.Run(() => Priv.Call(run.Form, "ProgramList_Path_Confirm", "other.EXE"));
                Assert.Equal(("1", "/opt/other.exe"), (run.Get<string>("programListFound"), run.Get<string>("PLIST_DIR_EXE_PATH")));
                Ui.Run(() => Priv.Call(run.Form, "ProgramList_Path_Confirm", "none.exe"));
                Assert.Equal("0", run.Get<string>("programListFound"));
                KillLeft();

                // The oldest is tracked; Hpdf/Acrobat track the second; python keeps the second apart. (Pids that cannot exist.)
                const int A = 2000000001, B = 2000000002;
                foreach (var (exe, tracked, python) in new[] { ("x.exe", A, (object)null), ("Hpdf.exe", B, null), ("pythonw.exe", A, B) })
                {
                    TestHome.Clf().DeleteValue("exe_txt_pid_python", false);
                    File.WriteAllLines(PidFile, new[] { "Process name: x ID: " + A, "Process name: x ID: " + B });
                    Ui.Run(() => Priv.Call(run.Form, "SplitTxt", exe));
                    Assert.Equal(new object[] { tracked, tracked, python, 0 }, Tracked(run, "exe_txt_pid_python"));
                }
                // An empty list or a line without a number changes nothing.
                TestHome.Clf().SetValue("cloud_txt_pid", 7);
                foreach (string[] lines in new[] { new string[0], new[] { "Process name: x ID: ?" } })
                {
                    File.WriteAllLines(PidFile, lines);
                    Ui.Run(() => Priv.Call(run.Form, "SplitTxt", "x.exe"));
                    Assert.Equal(new object[] { A, A, null, 7 }, Tracked(run, "none"));
                }
            }, "<Programs><Program><Name>x</Name><Path>/opt/other.exe</Path></Program><Program><Path>" + listed + "</Path></Program></Programs>");
        }

        [Fact]
        public async Task LeftoverOfTheSameNameEndsOldestFirstAndEndRegResetsTheLesson()
        {
            TestHome.Reset();
            Process old = Process.Start(Built.Value);
            Thread.Sleep(100);
            Process young = Process.Start(Built.Value);
            // Under Mono no process has a window handle, so the oldest of the name counts as window-less.
            await Priv.CallAsync(typeof(Form1), "killProcessFromName", Name + ".exe");
            Assert.True(old.WaitForExit(5000));
            Assert.False(young.HasExited);
            KillLeft();

            var key = TestHome.Clf();
            foreach (var (name, value) in new[] { ("inClass", "1"), ("samplePath", "sample.txt"), ("pdfClassPending", "1"), ("exe_txt_pid", "5") })
                key.SetValue(name, value);
            await Priv.CallAsync(typeof(Form1), "endReg");
            Assert.Equal(new object[] { 0, 0, 0, "", "0", "1" },
                new[] { "exe_txt_pid", "exe_txt_pid_python", "cloud_txt_pid", "samplePath", "pdfClassPending", "inClass" }.Select(n => TestHome.Clf().GetValue(n)));
        }

        [Fact]
        public void CloseFoldsWhileTheClassRunsAndAfterClassEndClosesEditorsAndAsks()
        {
            TestHome.Reset();
            TestHome.Clf().SetValue("inClass", "1");
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\bratania").SetValue("inClass", "1");
            TestHome.WriteLessonZip(new Dictionary<string, string> { { "제목", "수업" }, { "html파일", "page.html" } }, ("page.html", "<html><title>수업</title></html>"));
            using (var run = new RunningForm())
            {
                Assert.True(Ui.WaitUntil(() => run.Form.Opacity == 1));
                Assert.False(Ui.Run(() => run.Get<Button>("btnMinimize").Visible));
                Action close = () => Priv.Call(run.Form, "WndProc", Message.Create(run.Form.Handle, 0x0010, IntPtr.Zero, IntPtr.Zero));
                Assert.Equal(FormWindowState.Minimized, Asked(run, close));
                var args = new FormClosingEventArgs(CloseReason.UserClosing, false);
                Assert.Equal((FormWindowState.Minimized, true), (Asked(run, () => Priv.Call(run.Form, "Form1_FormClosing", run.Form, args)), args.Cancel));

                // inClass "1" with clfikey "1": a close for another reason is refused quietly, not folded.
                TestHome.Clf().SetValue("clfikey", "1");
                args = new FormClosingEventArgs(CloseReason.ApplicationExitCall, false);
                Assert.Equal((FormWindowState.Normal, true), (Asked(run, () => Priv.Call(run.Form, "Form1_FormClosing", run.Form, args)), args.Cancel));

                // Class end: owned forms and the annotation editor close, the closing handler asks; No keeps the window.
                TestHome.Clf().SetValue("inClass", "0");
                var owned = Ui.Run(() => { var f = new Form(); f.Show(run.Form); return f; });
                string pdf = Path.Combine(Path.GetDirectoryName(typeof(Form1).Assembly.Location), "../../../../../stubs/lesson/book.pdf");
                var editor = Ui.Run(() => (Form)Activator.CreateInstance(typeof(Form1).Assembly.GetType("renraNor.PdfAnnotationForm"), pdf, "학생", TestHome.Profile, null));
                Ui.Run(() => { Priv.Set(run.Form, "_activePdfAnnotationEditor", editor); editor.Show(run.Form); });
                // A stroke on the page is unsaved work, which a user's close of the editor would ask about.
                Assert.True(Ui.WaitUntil(() => Priv.Get<System.Collections.IList>(editor, "_canvases").Count > 0));
                Ui.Run(() => Priv.Call(Priv.Get<System.Collections.IList>(editor, "_canvases")[0], "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 20, 20, 0)));
                Assert.True(Ui.Run(() => (bool)Priv.Call(editor, "HasUnsavedAnnotations")));
                Ui.Run(() => run.Form.BeginInvoke(close));
                Form box = null;
                Assert.True(Ui.WaitUntil(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null));
                string text = Ui.Run(() => Priv.Get<string>(box, "msgbox_text"));
                bool closed = Ui.Run(() => owned.IsDisposed && editor.IsDisposed && Priv.Get<Form>(run.Form, "_activePdfAnnotationEditor") == null);
                Ui.Run(() => box.DialogResult = DialogResult.No);
                Assert.Equal(("작업중이던 내용이 사라집니다.\r정말 종료하시겠습니까? ", true), (text, closed));
                Assert.True(Ui.WaitUntil(() => box.IsDisposed || !box.Visible));
                Thread.Sleep(500);
                Assert.Equal((true, false), Ui.Run(() => (run.Form.Visible, run.Form.IsDisposed)));
            }
        }

        /// <summary>
        /// Class end in a child renraNor with its own HOME, closed as a window manager's close box does. While the class
        /// runs the close folds; once the lesson program has started, inClass "0" is written to the store from outside
        /// the child, and the next close asks; Yes ends the program, deletes the example folder and runs endReg, then
        /// the 7-minute wait, where the child is killed.
        /// </summary>
        [Fact]
        public void ClassEndInAChildProcessCleansUpAndWaits()
        {
            WriteLesson("sample.txt", null);
            string home = Path.Combine(TestHome.Profile, "child");
            if (Directory.Exists(home)) Directory.Delete(home, true);
            string examples = Path.Combine(home, "Desktop", "renraNor 예제파일");
            string reg = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "clfplatform");
            foreach (string dir in new[] { examples, reg, Path.Combine(home, "cloudplatformviewer"), Path.Combine(home, "cloudplatform") })
                Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(examples, "a.txt"), "x");
            string values = Path.Combine(reg, "values.xml");
            File.WriteAllText(values, "<values><value name=\"inClass\" type=\"string\">1</value><value name=\"samplePath\" type=\"string\">sample.txt</value></values>");
            File.Copy(Path.Combine(TestHome.Cloud, "clf.zip"), Path.Combine(home, "cloudplatform", "clf.zip"));
            File.Copy(Built.Value, Path.Combine(home, "cloudplatformviewer", Name + ".exe"));

            var before = Ui.Run(() => XWindows());
            var info = new ProcessStartInfo("mono", "\"" + typeof(Form1).Assembly.Location + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            info.EnvironmentVariables["HOME"] = home;
            Process child = Process.Start(info);
            child.BeginOutputReadLine();
            child.BeginErrorReadLine();
            try
            {
                string pids = Path.Combine(home, ".local", "share", "CloudPlatForm", "txtPid.txt");
                Assert.True(Ui.WaitUntil(() => File.Exists(pids) && File.ReadAllText(pids).Contains(Name), 30000));
                int program = Running().Single();
                IntPtr[] main = null;
                Assert.True(Ui.WaitUntil(() => (main = XWindows(before)).Length > 0));
                IntPtr[] skip = before.Concat(main).ToArray();
                Ui.Run(() => XWindows(before, true));
                Thread.Sleep(2000);
                Assert.Equal((true, true, 0), (Alive(program), Directory.Exists(examples), Ui.Run(() => XWindows(skip)).Length));

                XElement Element(XDocument doc, string n) => doc.Root.Elements().FirstOrDefault(e => (string)e.Attribute("name") == n);
                string Value(string n)
                {
                    try { return Element(XDocument.Load(values), n)?.Value; }
                    catch (Exception) { return null; }
                }
                var store = XDocument.Load(values);
                Element(store, "inClass").Value = "0";
                File.WriteAllText(values, store.Root.ToString());
                Ui.Run(() => XWindows(before, true));
                Assert.True(Ui.WaitUntil(() => XWindows(skip).Length > 0), "the confirm after class end");
                Ui.Run(() => XWindows(skip, enter: true));
                Assert.True(Ui.WaitUntil(() => !Alive(program) && !Directory.Exists(examples) && Value("samplePath") == "" && Value("exe_txt_pid") == "0"));
                Thread.Sleep(1000);
                Assert.False(child.HasExited);
            }
            finally
            {
                if (!child.HasExited) child.Kill();
                KillLeft();
            }
        }

        // ---- helpers ----

        private static string Build()
        {
            string dir = Path.Combine(TestHome.Profile, "lp9bin");
            Directory.CreateDirectory(dir);
            string name = "lp9" + Guid.NewGuid().ToString("N").Substring(0, 8), source = Path.Combine(dir, name + ".c"), exe = Path.Combine(dir, name + ".exe");
            File.WriteAllText(source, "#include <unistd.h>\nint main(void) { sleep(120); return 0; }\n");
            using (Process gcc = Process.Start(new ProcessStartInfo("gcc", "-o \"" + exe + "\" \"" + source + "\"") { UseShellExecute = false }))
                gcc.WaitForExit();
            return exe;
        }

        // Unless given, the lesson names the program by a Windows path that does not exist; the program lies in cloudplatformviewer.
        private static void WriteLesson(string sample, string programList, string program = null)
        {
            TestHome.Reset();
            Directory.CreateDirectory(Path.GetDirectoryName(Viewer));
            File.Copy(Built.Value, Viewer);
            if (programList != null) File.WriteAllText(Path.Combine(Path.GetDirectoryName(Viewer), "ProgramList.xml"), programList);
            TestHome.WriteLessonZip(new Dictionary<string, string> { { "제목", "수업" }, { "실행파일", program ?? @"C:\Program Files\Lesson\" + Name + ".exe" }, { "예제파일", sample } },
                ("sample.txt", "print(1)"));
        }

        /// <summary>
        /// Runs Form1 on a program lesson, then hides it without disposing: CheckWindow leaves a 10 s timer that reads
        /// Handle, and on a disposed form that tick throws out of Mono's message loop and ends the shared UI thread.
        /// </summary>
        private static void WithLesson(string sample, Action<RunningForm> body, string programList = null, string program = null, Action before = null)
        {
            // Each program start keeps a pool thread in CheckWindow for 100 s; enough threads keep Task.Run prompt.
            ThreadPool.GetMinThreads(out int workers, out int io);
            ThreadPool.SetMinThreads(Math.Max(workers, 64), io);
            WriteLesson(sample, programList, program);
            before?.Invoke();
            var run = new RunningForm();
            try
            {
                body(run);
            }
            finally
            {
                Ui.Run(() => { Priv.Call(run.Form, "DisposePdfClassIntegration"); run.Form.Hide(); });
                KillLeft();
            }
        }

        private static object[] Tracked(RunningForm run, string python) => Ui.Run(() =>
        {
            var key = TestHome.Clf();
            return new[] { run.Get<int>("txt_pid"), key.GetValue("exe_txt_pid"), key.GetValue(python), key.GetValue("cloud_txt_pid") };
        });

        /// <summary>
        /// The window state the action asks for, from normal. Without a window manager Mono's WindowState reads X's
        /// state back, which stays normal; the state asked for is in Form.window_state until the next read.
        /// </summary>
        private static FormWindowState Asked(RunningForm run, Action action) => Ui.Run(() =>
        {
            run.Form.WindowState = FormWindowState.Normal;
            action();
            return (FormWindowState)typeof(Form).GetField("window_state", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(run.Form);
        });

        private static void Click(RunningForm run, string button) => Ui.Run(() => run.Get<Button>(button).PerformClick());

        private static int WaitTracked(RunningForm run, int previous)
        {
            int pid = 0;
            Assert.True(Ui.WaitUntil(() => (pid = run.Get<int>("txt_pid")) != previous && pid != 0 && Alive(pid)), "tracked pid after " + previous);
            return pid;
        }

        private static int[] Running() => Process.GetProcessesByName(Name).Select(p => p.Id).Where(Alive).ToArray();

        // A killed child can linger as a zombie until reaped: only a process with a command line counts.
        private static bool Alive(int pid) => CmdLine(pid).Length > 0;

        private static string CmdLine(int pid)
        {
            try { return File.ReadAllText("/proc/" + pid + "/cmdline").TrimEnd('\0').Split('\0').Last(); }
            catch { return ""; }
        }

        private static string[] Notices() => Ui.Run(() => Application.OpenForms.OfType<NotificationForm>().Select(f => f.Controls[0].Text).ToArray());

        // Ends what is left of this run's lesson program (its name is unique to this run).
        private static void KillLeft()
        {
            foreach (Process p in Process.GetProcessesByName(Name))
                try { p.Kill(); p.WaitForExit(2000); } catch { }
        }

        /// <summary>
        /// Top-level X windows titled renraNor; with close, each not in skip gets WM_DELETE_WINDOW, what a window
        /// manager's close box sends; with enter, a Return key press, which answers a message box with its first button.
        /// Called on the UI thread, where Mono calls Xlib.
        /// </summary>
        private static IntPtr[] XWindows(IntPtr[] skip = null, bool close = false, bool enter = false)
        {
            IntPtr d = XOpenDisplay(IntPtr.Zero);
            var found = new List<IntPtr>();
            XQueryTree(d, XDefaultRootWindow(d), out _, out _, out IntPtr children, out int count);
            for (int i = 0; i < count; i++)
            {
                IntPtr w = Marshal.ReadIntPtr(children, i * IntPtr.Size);
                if (XFetchName(d, w, out IntPtr name) == 0) continue;
                if (Marshal.PtrToStringAnsi(name) == "renraNor" && skip?.Contains(w) != true) found.Add(w);
                XFree(name);
            }
            XFree(children);
            foreach (IntPtr w in close || enter ? found : new List<IntPtr>())
            {
                // XClientMessageEvent as longs: type, serial, send_event, display, window, message_type, format, data.l[0].
                // XKeyEvent: type, serial, send_event, display, window, root, subwindow, time, x|y, x_root|y_root,
                // state|keycode, same_screen.
                var e = new long[24];
                if (close)
                    (e[0], e[4], e[5], e[6], e[7]) = (33, (long)w, (long)XInternAtom(d, "WM_PROTOCOLS", false), 32, (long)XInternAtom(d, "WM_DELETE_WINDOW", false));
                else
                    (e[0], e[4], e[5], e[10], e[11]) = (2, (long)w, (long)XDefaultRootWindow(d), (long)XKeysymToKeycode(d, (IntPtr)0xff0d) << 32, 1);
                XSendEvent(d, w, false, IntPtr.Zero, e);
            }
            XCloseDisplay(d);
            return found.ToArray();
        }

        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr d);
        [DllImport("libX11.so.6")] private static extern int XQueryTree(IntPtr d, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
        [DllImport("libX11.so.6")] private static extern int XFetchName(IntPtr d, IntPtr w, out IntPtr name);
        [DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr d, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] private static extern int XSendEvent(IntPtr d, IntPtr w, bool propagate, IntPtr mask, long[] e);
        [DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(IntPtr d, IntPtr keysym);
        [DllImport("libX11.so.6")] private static extern int XFree(IntPtr p);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr d);
    }
}
